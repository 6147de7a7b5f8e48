/*
 * Moves a plaintext tenant-info.json found beside the service executable into an encrypted copy in
 * the app-data directory, and later uses that copy to register device certificates for the tenant.
 * MoveAndEncryptTenantInfoFile reads the plain file, records the tenant id from its token in the
 * user config, writes the protected copy and only then deletes the plain file.
 * ConfigureTenantFromFileAsync decrypts the copy, resolves the tenant id and an activation email,
 * and registers certificates with retries while the device tokens are locked. It deletes the
 * encrypted copy only on success. The read, parse and delete helpers log failures and return null
 * or do nothing instead of throwing.
 */
using NLog;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TenantInfoModels;
using Newtonsoft.Json;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.WebApiForSmb.Auth0;
using DorlaTor.Core.WebApiForSmb.EndpointProtection;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.SwgAlwaysOn;

namespace TenantInfoManagement
{
    public class TenantInfoManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly DeviceState.IDeviceContextState deviceTokenService;
        private readonly DorlaTor.Agent.Analytics.YarkonEventReporter eventReporter;
        private DorlaTor.Core.Configuration.UserConfigManager userConfigManager;
        private readonly string tenantInfoPath;
        private readonly int retryDelayMs;
        private readonly ChannelManagement.IChannelManager machineConfigManager;
        private readonly string encryptedTenantInfoPath;

        public TenantInfoManager(
            DeviceState.IDeviceContextState deviceTokenService,
            DorlaTor.Agent.Analytics.YarkonEventReporter csr,
            DorlaTor.Core.Configuration.UserConfigManager userConfigManager,
            ChannelManagement.IChannelManager machineConfigManager,
            string tenantInfoPath = null,
            string encryptedTenantInfoPath = null,
            int retryDelayMs = 5000)
        {
            this.deviceTokenService = deviceTokenService;
            this.eventReporter = csr;
            // The plaintext file is looked for next to the service executable, while the encrypted
            // copy defaults to the app-data directory. Both use the file name tenant-info.json, so
            // only the directory tells them apart.
            this.tenantInfoPath = tenantInfoPath ?? Path.Combine(Path.GetDirectoryName(DorlaTorProcess.ServiceExePath), "tenant-info.json");
            this.encryptedTenantInfoPath = encryptedTenantInfoPath ?? Path.Combine(DorlaTorProcess.GetAppDataDirectory(), "tenant-info.json");
            // Pause in milliseconds between certificate registration retries, 5000 unless another
            // value is given.
            this.retryDelayMs = retryDelayMs;
            this.userConfigManager = userConfigManager;
            this.machineConfigManager = machineConfigManager;
        }

        protected string ReadTenantInfoFile()
        {
            try
            {
                // The plaintext file is read with Encoding.Unicode (UTF-16), unlike the encrypted
                // copy, which is read and written with File's default encoding.
                string json = File.ReadAllText(tenantInfoPath, Encoding.Unicode);
                Logger.Trace("Successfully read tenant info file: " + tenantInfoPath);
                return json;
            }
            catch (FileNotFoundException)
            {
                // A missing file is expected and returns null without logging. Other read errors
                // also return null but are logged.
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to read tenant-info.json");
                return null;
            }
        }

        protected TenantInfo ParseTenantInfo(string json)
        {
            try
            {
                // Any deserialization or verification exception becomes null, so callers only need
                // a null check.
                return JsonHelper.DeserializeAndVerify<TenantInfo>(json);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to deserialize tenant-info.json");
                return null;
            }
        }

        /// <summary>
        /// Extracts the tenant id from a tenant token (a JWT).
        /// </summary>
        private string ExtractTenantIdFromToken(string tenantToken)
        {
            if (string.IsNullOrWhiteSpace(tenantToken))
            {
                Logger.Trace("Tenant token is empty; skipping JWT parse.");
                return null;
            }

            try
            {
                // The ?. covers Parse returning null. A token that fails to parse is logged and
                // also yields null.
                return P81JwtPayload.Parse(tenantToken)?.TenantId;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to parse tenant token");
                return null;
            }
        }

        private ActivationData CreateActivationData(string userEmail)
        {
            if (string.IsNullOrWhiteSpace(userEmail))
            {
                Logger.Error("Email is missing or empty.");
                return null;
            }
            return new ActivationData { Email = userEmail };
        }

        protected async Task RegisterDeviceCertificatesAsync(string tenantId, ActivationData activationData, TenantInfo tenantInfo, CancellationToken cancellationToken)
        {
            // The tenant id is applied to the token service and the event reporter before the
            // first attempt. The tokens stay locked for the whole retry loop, and the finally
            // unlocks them on every exit, including cancellation and rethrown failures.
            this.deviceTokenService.LockTokensForUpdate();
            this.deviceTokenService.Configure(tenantId, null);
            this.eventReporter.SetTenantId(tenantId);
            try
            {
                const int retryLimit = 3;
                int attempt = 0;
                // Starting at true lets the first pass in. After that, the flag decides whether
                // failures count against retryLimit.
                bool ignoreRetryLimit = true;

                // Errors with no HTTP status (network problems) never count, so they are retried
                // until success or cancellation. Errors that carry a status do count: the first
                // two log a warning and wait, and the third is rethrown. Because the third counted
                // failure throws, the loop ends only on success or an exception.
                while (ignoreRetryLimit || attempt < retryLimit)
                {
                    // Cancellation is checked before each attempt. Task.Delay below also observes
                    // the token, so cancelling during the wait ends the loop with an
                    // OperationCanceledException.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        this.deviceTokenService.GenerateAndLoadDeviceTenantCertificates(tenantId, tenantInfo.TenantToken, activationData);
                        Logger.Info("Device certificate registered successfully.");
                        break;
                    }
                    catch (HttpClientException httpEx) when (!httpEx.HttpStatus.HasValue)
                    {
                        Logger.Warn("Register device certificate failed due to network problems, retrying...");
                        ignoreRetryLimit = true; //To bypass retry limit
                    }
                    catch (HttpClientException)
                    {
                        attempt++;
                        if (attempt >= retryLimit)
                        {
                            Logger.Error($"Failed to register device certificate after {retryLimit} attempts.");
                            throw;
                        }
                        Logger.Warn($"Failed to register device certificate, attempt {attempt}/{retryLimit}, retrying...");
                        ignoreRetryLimit = false;
                    }
                    catch (Exception ex)
                    {
                        // Any exception type other than HttpClientException is treated as fatal
                        // and rethrown at once, with no retry.
                        Logger.Error(ex, "Failed to register device certificate due to a non-recoverable issue.");
                        throw;
                    }
                    await Task.Delay(retryDelayMs, cancellationToken);
                }
            }
            finally
            {
                this.deviceTokenService.UnlockTokensForUpdate();
            }
        }

        /// <summary>
        /// Missing files are skipped and delete errors are only logged, so callers never get an
        /// exception from cleanup.
        /// </summary>
        private void DeleteFile(string filePath, string name)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    Logger.Trace(name + " deleted successfully: " + filePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to delete " + name + ": " + filePath);
            }
        }

        private void DeleteTenantInfoFile()
        {
            this.DeleteFile(tenantInfoPath, "tenant-info.json");
        }

        public void DeleteEncryptedTenantInfo()
        {
            DeleteFile(encryptedTenantInfoPath, "Encryptedtenant-info.json");
        }

        /// <summary>
        /// Read the encrypted tenant info file from disk, or null when missing/unreadable.
        /// Plaintext tenant-info.json is not read here.
        /// </summary>
        protected string ReadEncryptedTenantInfo(string encryptedTenantInfoFilePath = null)
        {
            // A null argument falls back to the configured encrypted path.
            string path = encryptedTenantInfoFilePath ?? this.encryptedTenantInfoPath;
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                // Both a missing file and a missing directory count as "not present" and are
                // logged at trace level only.
                Logger.Trace("Encrypted tenant info not present at " + path + ".");
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to read encrypted tenant info");
                return null;
            }
        }

        protected TenantInfo LoadTenantInfoFromEncrypted(string encryptedTenantInfoFilePath = null)
        {
            string protectedContent = this.ReadEncryptedTenantInfo(encryptedTenantInfoFilePath);
            // An empty file is treated the same as a missing one.
            if (string.IsNullOrEmpty(protectedContent))
            {
                Logger.Trace("No encrypted tenant info content to decrypt.");
                return null;
            }

            string json;
            try
            {
                // This is the counterpart of the StringProtection.Protect call in
                // MoveAndEncryptTenantInfoFile. Content that cannot be decrypted yields null.
                json = StringProtection.Unprotect(protectedContent);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to decrypt tenant info");
                return null;
            }

            return this.ParseTenantInfo(json);
        }

        /// <summary>
        /// Reads <see cref="TenantInfo"/> from the encrypted file only and returns the tenant id
        /// embedded in its tenant token, or <c>null</c> when it cannot be resolved.
        /// </summary>
        public string GetTenantIdFromEncryptedFile()
        {
            // This check only lets a missing file be logged separately, since
            // LoadTenantInfoFromEncrypted would return null for it anyway.
            if (!File.Exists(this.encryptedTenantInfoPath))
            {
                Logger.Trace("Encrypted tenant info file not present.");
                return null;
            }

            TenantInfo tenantInfo = this.LoadTenantInfoFromEncrypted(this.encryptedTenantInfoPath);
            if (tenantInfo == null)
            {
                Logger.Warn("Failed to parse tenant info");
                return null;
            }

            string tenantId = this.ExtractTenantIdFromToken(tenantInfo.TenantToken);
            if (string.IsNullOrEmpty(tenantId))
            {
                Logger.Error("Failed to extract tenant ID from tenant token.");
                return null;
            }
            return tenantId;
        }

        public async Task<bool> ConfigureTenantFromFileAsync(string tenantEmail, CancellationToken cancellationToken, string userEmail = null)
        {
            TenantInfo tenantInfo = this.LoadTenantInfoFromEncrypted(this.encryptedTenantInfoPath);
            if (tenantInfo == null)
            {
                Logger.Trace("No tenant info available to process.");
                return false;
            }

            string tenantId = this.ExtractTenantIdFromToken(tenantInfo.TenantToken);
            if (string.IsNullOrEmpty(tenantId))
            {
                Logger.Error("Failed to extract tenant ID from tenant token.");
                return false;
            }

            // The activation email comes from the tenant info first, then from the userEmail
            // argument, and then from BuildLocalUserEmail for the tenant when the argument is
            // blank too.
            ActivationData userInfo = this.CreateActivationData(tenantInfo.Email);
            if (userInfo == null)
            {
              Logger.Warn("Tenant info does not contain user email.");
              if (String.IsNullOrWhiteSpace(userEmail))
              {
                userEmail = this.deviceTokenService.BuildLocalUserEmail(tenantId);
                Logger.Warn("User principal name is empty, using local email " + userEmail + " instead.");
              }
              // CreateActivationData rejects only blank emails, so this fails only if
              // BuildLocalUserEmail returned a blank value.
              userInfo = this.CreateActivationData(userEmail);
              if (userInfo == null)
              {
                Logger.Error("Failed to parse or validate activation data.");
                return false;
              }
            }

            try
            {
                await this.RegisterDeviceCertificatesAsync(tenantId, userInfo, tenantInfo, cancellationToken);
                // The tenant id is stored and the encrypted copy deleted only after registration
                // succeeds. On any failure, including cancellation, the copy stays on disk and
                // false is returned, so a later call can try again.
                this.userConfigManager.UserConfig.TenantId = tenantId;
                this.DeleteEncryptedTenantInfo();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed in certificate registration.");
                return false;
            }
        }


        public bool MoveAndEncryptTenantInfoFile()
        {
            Logger.Trace("MoveAndEncryptTenantInfoFile");
            if (!File.Exists(tenantInfoPath))
            {
                Logger.Trace("tenant-info.json not present; nothing to process.");
                return false;
            }
            // ReadTenantInfoFile also returns null on read errors, which lands in this
            // empty-content branch.
            string tenantInfoContent = ReadTenantInfoFile();
            if (string.IsNullOrEmpty(tenantInfoContent))
            {
				Logger.Trace("Tenant info file is empty: " + tenantInfoPath + ". Nothing to process.");
                return false;
            }

            // Extract tenant id from the token payload (JWT) and persist it in the user config.
			try
			{
				// Plain JsonConvert is used here instead of ParseTenantInfo. JSON that
				// deserializes to null makes the next line throw, which is caught and logged as a
				// deserialize failure.
				TenantInfo tenantInfo = JsonConvert.DeserializeObject<TenantInfo>(tenantInfoContent);
                string tenantId = ExtractTenantIdFromToken(tenantInfo.TenantToken);
                if (string.IsNullOrEmpty(tenantId))
                {
                    if (string.IsNullOrWhiteSpace(tenantInfo.TenantToken))
                        Logger.Trace("Tenant info file has no tenant token; nothing to process.");
                    else
                        Logger.Error("Failed to extract tenant ID from tenant token.");
                    return false;
                }
                // The tenant id is written to the user config before the encrypted copy is stored,
                // so it stays set even if storing fails below.
                this.userConfigManager.UserConfig.TenantId = tenantId;
				Logger.Info("Successfully extracted and set tenant ID: " + tenantId);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to deserialize " + tenantInfoPath + ".");
                return false;
			}

			bool stored = false;
			try
			{
				// The original file text is protected as it is, not a re-serialized TenantInfo, so
				// any extra JSON fields are kept in the encrypted copy.
				string protectedContent = StringProtection.Protect(tenantInfoContent);
                string encryptedDir = Path.GetDirectoryName(encryptedTenantInfoPath);
                // The target directory is created when missing so that the first write can
                // succeed.
                if (!string.IsNullOrEmpty(encryptedDir) && !Directory.Exists(encryptedDir))
                {
                    Directory.CreateDirectory(encryptedDir);
                }
				File.WriteAllText(encryptedTenantInfoPath, protectedContent);
				stored = true;
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to store encrypted tenant info");
                return false;
			}
			finally
			{
				// The plain file is deleted only once the encrypted copy has been written.
				if (stored)
				{
					this.DeleteTenantInfoFile();
				}
			}

			// Reaching this point means the protected copy was written and deleting the plaintext
			// file was attempted; a failed delete is only logged.
			return true;
        }
    }
}
