/*
 * Brings the machine's drivers and runtimes up to what the app needs, as one lifecycle step of the
 * updater. Two kernel drivers shipped under the executable folder are compared by file version
 * with the copies in the system drivers folder, and are replaced only when the versions differ.
 * The .NET desktop runtime and the VC runtime are detected through registry keys under the 32-bit
 * view of HKLM. When a runtime is missing, its installer is downloaded into the temp folder, run
 * up to three times with a registry recheck after each run, and then deleted. Failures that must
 * stop the update are raised as exceptions, while helper methods report failure by returning
 * false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Models;
using DorlaTor.Core.Misc;

namespace DorlaTor.Updater.Components
{
    partial class DriverSetupTask : ILifecycleService
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private IProductInfo context;
        /// <summary>
        /// Minimum accepted .NET desktop runtime; a found version must also share its major number,
        /// so only 8.x releases from 8.0.5 upward pass.
        /// </summary>
        private static readonly Version RequiredDotnetRuntimeVersion = new Version("8.0.5");

        /// <summary>
        /// The product info is kept only to read the product name, which forms the filter driver's
        /// service and file name.
        /// </summary>
        public DriverSetupTask(IProductInfo context)
        {
            this.context = context;
        }

        /// <summary>
        /// Only logs here; there are no drivers to remove before uninstall.
        /// </summary>
        public async Task PreUninstall()
        {
            logger.Info("Removing drivers");
            // No drivers has been removed in this version
            logger.Info("Nothing to remove in this version");
        }

        /// <summary>
        /// Removes legacy install useless keys
        /// </summary>
        public async Task RemoveRegistryKeys()
        {
            logger.Info("Removing registry keys");
            // No keys has been changed in this version
            logger.Info("Nothing to remove in this version");
        }


        /// <summary>
        /// Returns true when the installed driver already matches the bundled file's version, or
        /// when uninstall, certificate import and install all succeed and the version then matches.
        /// Any exception, including GetVersionInfo throwing for a missing file, is logged and
        /// yields false.
        /// </summary>
        bool UpdateDriver(string fileName, string sourceFileName, string uninstallPath, string installPath, string certPath)
        {
            try
            {
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(fileName);
                var sourceFileVersionInfo = FileVersionInfo.GetVersionInfo(sourceFileName);

                // FileVersion values are compared as plain strings, so any difference in the
                // version text, whether older or newer, triggers a reinstall.
                if (fileVersionInfo.FileVersion == sourceFileVersionInfo.FileVersion)
                {
                    logger.Info($"'{fileName}' already has required version {sourceFileVersionInfo.FileVersion}");
                    return true;
                }

                logger.Info($"Updating '{fileName}'{fileVersionInfo.FileVersion} to {sourceFileVersionInfo.FileVersion}");

                logger.Info("Performing uninstall");
                // The TryExecute result is taken as success or failure of the script; each failed
                // step stops the sequence, so a failed uninstall never leads to a certificate
                // import or an install.
                if (!uninstallPath.TryExecute(new string[0]))
                {
                    logger.Info("Uninstall failed");
                    return false;
                }

                logger.Info("Adding driver certificate");
                // Puts the bundled certificate into the local TrustedPublisher store before the
                // install script runs; -f forces the import even when the certificate is already
                // present.
                if (!"certutil".TryExecute(new[] {"-addstore", "-f", "TrustedPublisher", $"\"{certPath}\""}))
                {
                    logger.Info("Add certificate failed");
                    return false;
                }

                logger.Info("Installing driver");
                if (!installPath.TryExecute(new string[0]))
                {
                    logger.Info("Install failed");
                    return false;
                }

                // The version is read again after install so that a script that reports success
                // but leaves the old file behind still counts as a failure.
                var newFileVersionInfo = FileVersionInfo.GetVersionInfo(fileName);
                if (newFileVersionInfo.FileVersion != sourceFileVersionInfo.FileVersion)
                {
                    logger.Info($"After update, '{fileName}' still have version {newFileVersionInfo.FileVersion}");
                    return false;
                }

                logger.Info($"Updating of '{fileName}' is completed");
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, $"Failed to update '{fileName}'");
                return false;
            }
        }

        // Installs new driver, used for file version based driver install check
        bool UpdateNetFilter(string fileName, string newFileName, string serviceName)
        {
            try
            {
                // A driver that was never installed is left alone and counts as success.
                if (!File.Exists(fileName))
                {
                    logger.Info($"'{fileName}' was not initially installed, update skipped");
                    return true;
                }

                var fileVersionInfo = FileVersionInfo.GetVersionInfo(fileName);
                var newFileVersionInfo = FileVersionInfo.GetVersionInfo(newFileName);

                if (fileVersionInfo.FileVersion == newFileVersionInfo.FileVersion)
                {
                    logger.Info($"'{fileName}' already has required version {newFileVersionInfo.FileVersion}");
                    return true;
                }

                logger.Info($"Updating '{fileName}'{fileVersionInfo.FileVersion} to {newFileVersionInfo.FileVersion}");

                logger.Info($"Stopping driver service");
                // The service is stopped before the copy so that the running driver does not hold
                // the target file while it is overwritten.
                if (!ServiceHelper.StopServiceByName(serviceName))
                {
                    logger.Error("Failed to stop driver service.");
                    return false;
                }

                logger.Info($"Replacing '{fileName}' with '{newFileName}'");
                // Overwrite is allowed because the target is known to exist at this point.
                File.Copy(newFileName, fileName, true);

                logger.Info($"Starting driver service");
                // A failed restart only logs a warning; the new file is already in place, so the
                // method still returns true.
                if (!ServiceHelper.StartServiceByName(serviceName))
                {
                    logger.Warn("Failed to start service");
                }

                logger.Info($"Updating of '{fileName}' is completed");
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, $"Failed to update '{fileName}'");
                return false;
            }
        }

        /// <summary>
        /// Updates drivers
        /// </summary>
        public async Task UpdateDrivers()
        {
            logger.Info("Updating drivers");
            // With a product name of "Foo", the service is "Foonetfilter2", the target is
            // System32\drivers\Foonetfilter2.sys and the source is
            // ExeDir\netfilter\Foonetfilter2.sys.
            var minitLwfServiceName = context.GetUpdaterParams().ProductName + "netfilter2";

            // The filter driver is handled first; a failure throws here, so the tap driver is not
            // touched.
            if (!UpdateNetFilter(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers\\" + minitLwfServiceName + ".sys"),
                Path.Combine(DorlaTorProcess.ExeDir, "netfilter\\" + minitLwfServiceName + ".sys"),
                minitLwfServiceName))
            {
                throw new Exception("Failed to update netfilter driver");
            }

            // The tap driver is updated through its uninstall and install scripts and the bundled
            // certificate, instead of a direct file copy.
            if (!UpdateDriver(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers\\tap0901.sys"),
                Path.Combine(DorlaTorProcess.ExeDir, "tap-driver\\tap0901.sys"),
                Path.Combine(DorlaTorProcess.ExeDir, "tap-driver\\uninstall.cmd"),
                Path.Combine(DorlaTorProcess.ExeDir, "tap-driver\\install.cmd"),
                Path.Combine(DorlaTorProcess.ExeDir, "bin\\openvpn.cer")))

                {
                    throw new Exception("Failed to update tap driver");
                }
        }

        /// <summary>
        /// Updates registry keys
        /// </summary>
        public async Task UpdateRegistryKeys()
        {
            // Only logs; there are no registry changes to apply here.
            logger.Info("Updating registry keys");
            logger.Info("Nothing to update in this version");
        }


        /// <summary>
        /// Checks desktop runtime installation (on startup)
        /// </summary>
        public async Task CheckDotnetRuntime()
        {
            logger.Info("Verifying .NET version");

            if (IsDotnetRuntimeVersionOk())
            {
                logger.Info("Compatible version found, skipping installation");
                return;
            }

            logger.Info("Downloading .NET runtime");
            // Network and HTTP errors surface as exceptions from DownloadInstaller and leave this
            // method without a retry.
            if (!await DownloadInstaller(
                "https://static.example/apps/windows/sdp/windowsdesktop-runtime-8.0.5-win-x64.exe",
                GetDotnetRuntimeInstallerFilePath()))
            {
                throw new Exception($".net desktop runtime {RequiredDotnetRuntimeVersion} download failed");
            }

            // We reinstall always if errors is returned , since could have been some problems with one particular windows updates
            logger.Info("Installing .NET runtime");
            // IsDotnetRuntimeVersionOk is passed as the post-check, so a run counts as successful
            // only if the registry then lists a compatible version.
            if (!await RunInstaller(GetDotnetRuntimeInstallerFilePath(), IsDotnetRuntimeVersionOk, "/quiet", "/norestart"))
            {
                throw new Exception(".net desktop runtime (https://static.example/apps/windows/sdp/windowsdesktop-runtime-8.0.5-win-x64.exe) installation failed");
            }
        }

        /// <summary>
        /// Checks VC runtime installation (on startup)
        /// </summary>
        public async Task CheckVCRuntime()
        {
            // Used only in the download failure message; the check itself compares against 14
            // inside IsVCRuntimeVersionOk.
            const int vcVersion = 14;

            logger.Info("Verifying VC Runtime version");

            if (IsVCRuntimeVersionOk())
            {
                logger.Info("Compatible version found, skipping installation");
                return;
            }

            logger.Info("Downloading VC runtime");
            if (!await DownloadInstaller(
                "https://static.example/apps/windows/sdp/vc_redist.x64.exe",
                GetVCRuntimeInstallerFilePath()))
            {
                throw new Exception($"Vc runtime {vcVersion} download failed");
            }

            // We reinstall always if errors is returned , since could have been some problems with one particular windows updates
            logger.Info("Installing VC runtime");
            // The /install switch is passed in addition to the quiet and no-restart switches that
            // the .NET installer also gets.
            if (!await RunInstaller(GetVCRuntimeInstallerFilePath(), IsVCRuntimeVersionOk, "/install", "/quiet", "/norestart"))
            {
                throw new Exception($"Vc runtime (https://static.example/apps/windows/sdp/vc_redist.x64.exe) installation failed");
            }
        }

        // Confirm that version in registry is newer or equal than minimal required
        static bool IsDotnetRuntimeVersionConfirmed(Version version)
        {
            // With 8.0.5 required: 8.0.7 passes, 8.0.3 fails the lower bound, and 9.0.0 passes the
            // lower bound but fails the major check.
            if (version >= RequiredDotnetRuntimeVersion && version?.Major == RequiredDotnetRuntimeVersion.Major)
                return true;
            return false;
        }

        /// <summary>
        /// Returns true if any value name under the shared-framework key parses as a compatible
        /// version. A missing key or any read error is logged and gives false, which leads the
        /// caller to install.
        /// </summary>
        static bool IsDotnetRuntimeVersionOk()
        {
            var isOk = false;

            try
            {
                // https://learn.microsoft.com/de-de/dotnet/core/deploying/runtime-patch-versions
                var regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                    .OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App");

                if (regKey == null)
                    throw new Exception(@"Cannot open key SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App");

                var values = regKey.GetValueNames();

                // The versions appear as value names rather than values, so each name is parsed;
                // the loop keeps going after a match so that every found version is logged.
                foreach (var value in values)
                {
                    Version version;

                    try
                    {
                        // Names such as "8.0.5" parse, while text that is not a version throws and
                        // is treated as null and skipped.
                        version = new Version(value);
                    }
                    catch (Exception)
                    {
                        version = null;
                    }

                    logger.Info($".NET Desktop version found: {value}. Parsed={version != null}");

                    if (version != null)
                    {
                        var compatible = IsDotnetRuntimeVersionConfirmed(version);
                        logger.Info($".NET Desktop version found: {value}. Compatible={compatible}");

                        if (compatible)
                        {
                            isOk = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Cannot get desktop runtime version, installing anyway...");
            }

            return isOk;
        }

        /// <summary>
        /// Returns true only when the x64 runtime key holds an integer Major value of 14. A missing
        /// key, a non-integer value and any other error are logged and give false, and a different
        /// integer simply falls through to false.
        /// </summary>
        static bool IsVCRuntimeVersionOk()
        {
            try
            {
                var regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                    .OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");

                if (regKey == null)
                    throw new Exception(@"Cannot open key SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");

                var major = regKey.GetValue("Major");

                // The pattern match accepts the value only when the registry returns it boxed as
                // an int.
                if (major is int variable)
                {
                    var compatible = variable  == 14;
                    logger.Info($"VC Runtime version found: {major}. Compatible={compatible}");

                    if (compatible)
                    {
                        return true;
                    }
                }
                else
                {
                    throw new Exception("Cannot get major version of vc runtime");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Cannot get vc runtime version, installing anyway...");
            }

            return false;
        }

        async Task<bool> DownloadInstaller(string url, string fileName)
        {
            // Streams the response body to the file in 64 KiB chunks instead of buffering the
            // whole installer in memory.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";

            using (var responseStream = request.GetResponse() as HttpWebResponse)
            using (var output = File.OpenWrite(fileName))
            using (var input = responseStream.GetResponseStream())
            {
                var buffer = new byte[65536];

                while (true)
                {
                    var read = await input.ReadAsync(buffer, 0, buffer.Length);

                    if (read == 0)
                        break;

                    await output.WriteAsync(buffer, 0, read);
                }

            }

            return true;
        }

        /// <summary>
        /// Runs the installer, then the isInstalled check, which the &amp;&amp; skips when
        /// execution fails. Starting at 3, each failure decrements retries and waits one second:
        /// attempts 1 and 2 fail, leaving 2 and then 1, and attempt 3 fails at 0 and returns false,
        /// so there are three attempts in all.
        /// </summary>
        async Task<bool> RunInstaller(string fileName, Func<bool> isInstalled,  params object[] args)
        {
            try
            {
                for (var retries = 3; ; )
                {
                    logger.Debug($"Executing {fileName}, retries left = {retries}");
                    var result = fileName.TryExecute(args) && isInstalled();
                    if (result || --retries == 0)
                        return result;
                    await Task.Delay(1000);
                }
            }
            finally
            {
                try
                {
                    // Runs on every exit path, so the downloaded installer is removed whether
                    // installation succeeded or not; a delete error is only logged.
                    File.Delete(fileName);
                }
                catch (Exception e)
                {
                    logger.Warn(e, $"Failed to delete {fileName}");
                }
            }
        }

        /// <summary>
        /// Fixed temp-folder name, so a call to the download method and a later call to
        /// RunInstaller resolve to the same file.
        /// </summary>
        string GetDotnetRuntimeInstallerFilePath()
        {
            return Path.Combine(Path.GetTempPath(), "dotnet_installer.exe");
        }

        string GetVCRuntimeInstallerFilePath()
        {
            return Path.Combine(Path.GetTempPath(), "vc_redist.exe");
        }
    }
}
