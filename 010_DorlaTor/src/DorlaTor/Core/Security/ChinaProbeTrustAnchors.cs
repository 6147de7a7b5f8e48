using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace DorlaTor.Core.Security
{
    /// <summary>
    /// Reads the bundled roots from the agent's folder: ChinaProbeRoots\&lt;environment&gt;\, every
    /// .crt, .cer and .pem file there (PEM or DER). The roots of an environment are read once.
    /// </summary>
    public sealed class ChinaProbeTrustAnchors : IChinaProbeTrustAnchors
    {
        private const string RootsFolderName = "ChinaProbeRoots";

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly ConcurrentDictionary<string, IReadOnlyList<X509Certificate2>> _anchorsByEnvironment =
            new ConcurrentDictionary<string, IReadOnlyList<X509Certificate2>>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyList<X509Certificate2> GetAnchors()
        {
            string environment = ConfigurationManager.CurrentEnvironment;
            if (string.IsNullOrEmpty(environment))
            {
                return Array.Empty<X509Certificate2>();
            }

            return _anchorsByEnvironment.GetOrAdd(environment, LoadAnchors);
        }

        private static IReadOnlyList<X509Certificate2> LoadAnchors(string environment)
        {
            var anchors = new List<X509Certificate2>();
            string folder = DorlaTorProcess.GetAbsolutePath(Path.Combine(RootsFolderName, environment));
            if (!Directory.Exists(folder))
            {
                Log.Warn($"No China probe roots bundled for environment {environment}");
                return anchors;
            }

            foreach (string file in Directory.EnumerateFiles(folder))
            {
                string extension = Path.GetExtension(file);
                if (!extension.Equals(".crt", StringComparison.OrdinalIgnoreCase)
                    && !extension.Equals(".cer", StringComparison.OrdinalIgnoreCase)
                    && !extension.Equals(".pem", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    anchors.Add(X509CertificateLoader.LoadCertificateFromFile(file));
                }
                catch (Exception e)
                {
                    Log.Error(e, $"Failed to load China probe root {file}");
                }
            }

            return anchors;
        }
    }
}
