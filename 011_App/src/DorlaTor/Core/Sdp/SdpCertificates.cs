using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Misc;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiInterface;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// The device's SDP client certificates in one tenant's folder: the private key (PEM,
    /// protected), the client certificate with its key (PFX, protected), the client certificate
    /// (PEM) and the SDP root certificate (PEM). The backend signs the certificate on device
    /// registration and renews it on rotation; the SDP channel, the SDPv2 client, the SWG and the
    /// telemetry channel authenticate with it. The file names are the ones the configuration
    /// export and the updater's downgrade export read.
    /// </summary>
    public class SdpCertificates
    {
        private const string PrivateKeyFileName = "PrivateKey.txt";
        private const string ClientPfxFileName = "Client.pfx";
        private const string ClientCrtFileName = "Client.crt";
        private const string RootCrtFileName = "Root.crt";

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly string _directory;
        private readonly DorlaTor.Core.Configuration.ConfigurationManager _configurationManager;
        private readonly object _sync = new object();

        public SdpCertificates(string directory, DorlaTor.Core.Configuration.ConfigurationManager configurationManager)
        {
            _directory = directory;
            _configurationManager = configurationManager;
        }

        public string ClientCrtFilePath => Path.Combine(_directory, ClientCrtFileName);

        private string PrivateKeyFilePath => Path.Combine(_directory, PrivateKeyFileName);

        private string ClientPfxFilePath => Path.Combine(_directory, ClientPfxFileName);

        private string RootCrtFilePath => Path.Combine(_directory, RootCrtFileName);

        /// <summary>
        /// The client certificate with its private key; null until loaded, or when none is stored
        /// or it cannot be read.
        /// </summary>
        public X509Certificate2Collection ClientCertificates { get; private set; }

        /// <summary>
        /// Thumbprints of the loaded SDP root certificates, which the servers' chains are pinned to.
        /// </summary>
        public IReadOnlyCollection<string> RootThumbprints { get; private set; } = Array.Empty<string>();

        public bool CertificateExists()
        {
            return File.Exists(ClientPfxFilePath) && File.Exists(PrivateKeyFilePath);
        }

        /// <summary>
        /// Loads the stored certificates. A certificate that cannot be read (DPAPI or format
        /// failure) is logged and leaves the client certificates unset.
        /// </summary>
        public void LoadDeviceCertificates()
        {
            lock (_sync)
            {
                ClientCertificates = null;
                RootThumbprints = Array.Empty<string>();
                try
                {
                    if (File.Exists(ClientPfxFilePath))
                    {
                        var pfx = StringProtection.ReadAllBytes(ClientPfxFilePath);
                        var certificate = X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.MachineKeySet);
                        ClientCertificates = new X509Certificate2Collection(certificate);
                    }

                    if (File.Exists(RootCrtFilePath))
                    {
                        var roots = new X509Certificate2Collection();
                        roots.ImportFromPemFile(RootCrtFilePath);
                        RootThumbprints = roots.Select(root => root.Thumbprint).ToList();
                    }
                }
                catch (Exception e) when (e is CryptographicException || e is IOException || e is UnauthorizedAccessException)
                {
                    Log.Error(e, "Loading the device certificates from " + _directory + " failed");
                }
            }
        }

        /// <summary>
        /// Deletes the stored certificates and forgets the loaded ones.
        /// </summary>
        public void CleanCertFolder()
        {
            lock (_sync)
            {
                foreach (var path in new[] { PrivateKeyFilePath, ClientPfxFilePath, ClientCrtFilePath, RootCrtFilePath })
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }

                ClientCertificates = null;
                RootThumbprints = Array.Empty<string>();
                Log.Info("Device certificates removed from " + _directory);
            }
        }

        /// <summary>
        /// Registers the device: a new key pair, a certificate request for the subject, the
        /// backend's signature; the result is stored and loaded. The token authorizes the
        /// registration (the user's access token, or the tenant's token for a tenant
        /// registration). A failed registration is reported and thrown. Returns the device id the
        /// backend gave.
        /// </summary>
        public string GenerateAndLoadCertificates(CertificateSubjectOptions subjectOptions, string token,
            Action<ReportingEvent> reportEvent, ActivationData activationData, bool tenantRegistration)
        {
            using var key = RSA.Create(2048);
            string csr = CreateRequest(subjectOptions, key);
            DeviceCertificate answer;
            try
            {
                answer = WebApi.NewSmbWebApiClient().RegisterDevice(token, RequestTenantId(subjectOptions), csr, activationData, tenantRegistration);
                if (string.IsNullOrEmpty(answer?.Certificate))
                {
                    throw new InvalidOperationException("The device registration answered without a certificate");
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Device registration failed");
                reportEvent?.Invoke(ReportingEvent.BuildEvent(string.Empty, "sdp|certificates|register_failed")
                    .WithContextParam("tenant_registration", tenantRegistration.ToString())
                    .WithContextParam("reason", e.Message));
                throw;
            }

            Save(key, answer);
            LoadDeviceCertificates();
            Log.Info("Device registered, certificate stored in " + _directory);
            return answer.DeviceId;
        }

        /// <summary>
        /// Renews the certificate of a registered device: the new certificate request is signed
        /// with the current private key, which stands for the device without a token. Renewed when
        /// a new certificate is stored and loaded; NoCertificates when there is no key to sign
        /// with; Loaded when the backend gave no certificate and the current one stays.
        /// </summary>
        public CertificateUpdateResult RotateCertificate(CertificateSubjectOptions subjectOptions, string deviceId, out string newDeviceId)
        {
            newDeviceId = deviceId;
            if (!File.Exists(PrivateKeyFilePath))
            {
                return CertificateUpdateResult.NoCertificates;
            }

            using var currentKey = RSA.Create();
            currentKey.ImportFromPem(StringProtection.ReadAllText(PrivateKeyFilePath));

            using var key = RSA.Create(2048);
            string csr = CreateRequest(subjectOptions, key);
            string signature = Convert.ToBase64String(currentKey.SignData(Encoding.UTF8.GetBytes(csr), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            var answer = WebApi.NewSmbWebApiClient().RenewDeviceCertificate(RequestTenantId(subjectOptions), deviceId, csr, signature);
            newDeviceId = answer?.DeviceId;
            if (string.IsNullOrEmpty(answer?.Certificate))
            {
                return CertificateUpdateResult.Loaded;
            }

            Save(key, answer);
            LoadDeviceCertificates();
            Log.Info("Device certificate renewed in " + _directory);
            return CertificateUpdateResult.Renewed;
        }

        /// <summary>
        /// The private key as PEM; null when none is stored.
        /// </summary>
        public string ExportPrivateKey()
        {
            return File.Exists(PrivateKeyFilePath) ? StringProtection.ReadAllText(PrivateKeyFilePath) : null;
        }

        /// <summary>
        /// The client certificate as PEM; null when none is stored.
        /// </summary>
        public string ExportClientCertificate()
        {
            return File.Exists(ClientCrtFilePath) ? File.ReadAllText(ClientCrtFilePath) : null;
        }

        /// <summary>
        /// The SDP root certificate as PEM; null when none is stored.
        /// </summary>
        public string ExportRootCertificate()
        {
            return File.Exists(RootCrtFilePath) ? File.ReadAllText(RootCrtFilePath) : null;
        }

        private static string CreateRequest(CertificateSubjectOptions subjectOptions, RSA key)
        {
            var request = new System.Security.Cryptography.X509Certificates.CertificateRequest(subjectOptions.ToDistinguishedName(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSigningRequestPem();
        }

        // The request goes to the tenant the configuration engine's identity holds, which the
        // device context sets before registering; the subject's tenant when the engine has none.
        private string RequestTenantId(CertificateSubjectOptions subjectOptions)
        {
            string tenantId = _configurationManager?.Identity?.getTenantId();
            return string.IsNullOrEmpty(tenantId) ? subjectOptions.TenantId : tenantId;
        }

        private void Save(RSA key, DeviceCertificate answer)
        {
            lock (_sync)
            {
                Directory.CreateDirectory(_directory);
                using var certificate = X509Certificate2.CreateFromPem(answer.Certificate);
                using var withKey = certificate.CopyWithPrivateKey(key);
                StringProtection.WriteAllText(PrivateKeyFilePath, key.ExportPkcs8PrivateKeyPem());
                StringProtection.WriteAllBytes(ClientPfxFilePath, withKey.Export(X509ContentType.Pfx));
                File.WriteAllText(ClientCrtFilePath, answer.Certificate);
                if (!string.IsNullOrEmpty(answer.RootCertificate))
                {
                    File.WriteAllText(RootCrtFilePath, answer.RootCertificate);
                    ImportRootCertificate();
                }
            }
        }

        // The root goes into the machine's trusted roots as well; the configuration import and
        // the downgrade restore put it back there from Root.crt.
        private void ImportRootCertificate()
        {
            try
            {
                using var root = X509CertificateLoader.LoadCertificateFromFile(RootCrtFilePath);
                using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(root);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Importing Root.crt into the LocalMachine Root store failed");
            }
        }
    }
}
