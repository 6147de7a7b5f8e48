/*
 * Repairs the Netfilter kernel driver service only when a registry value under the app key marks a
 * repair as pending. Repair checks that value and stops early if the service still awaits
 * deletion. Otherwise it reinstalls the driver service when the service or its driver file is
 * gone, then deletes the value. Each step is a protected virtual method that a subclass can
 * replace, and Repair catches and logs every exception.
 */
using System;
using System.IO;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Misc;

namespace NetfilterRepair
{
    public class NetfilterDriverRepairer
    {
        private static readonly Logger s_log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Installed driver location in the system folder's drivers subfolder, used by both the
        /// missing-file check and the install call.
        /// </summary>
        private static string NetfilterInstallerFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", DorlaTorProcess.NetfilterDriverFileName);


        protected virtual bool IsRepairPending()
        {
            return RegistryManager.DoesKeyExist(DorlaTorProcess.AppKeyName) &&
                RegistryManager.ValueExists(DorlaTorProcess.AppKeyName, "NetfilterRepairPending");
        }


        protected virtual bool IsServiceMarkedForDeletion(string serviceName)
        {
            return ServiceHelper.IsMarkedForDeletion(serviceName);
        }


        protected virtual bool IsServiceMissing(string serviceName)
        {
            bool? exists = ServiceHelper.QueryServiceExists(serviceName);
            // A null query result alone does not count as missing: null with the driver file
            // present gives false, while null with no file gives true.
            return exists == false || !File.Exists(NetfilterInstallerFilePath);
        }


        protected virtual void InstallDriverService(string serviceName)
        {
            ServiceHelper.InstallKernelDriver(NetfilterInstallerFilePath,
                Path.Combine(DorlaTorProcess.ExeDir, "netfilter", DorlaTorProcess.NetfilterDriverFileName), serviceName);
        }


        protected virtual void ClearRepairPending()
        {
            RegistryManager.DeleteValue(DorlaTorProcess.AppKeyName, "NetfilterRepairPending");
        }


        /// <summary>
        /// Repairs a faulty Netfilter installation. A failure is logged and never thrown.
        /// </summary>
        public void Repair()
        {
            try
            {
                if (!IsRepairPending())
                    return;

                string serviceName = DorlaTorProcess.NetfilterServiceName;
                if (IsServiceMarkedForDeletion(serviceName))
                {
                    s_log.Warn($"Netfilter repair: the removal of '{serviceName}' still waits for a reboot");
                    // Returning before ClearRepairPending keeps the value set, so the next Repair
                    // call checks again.
                    return;
                }

                if (IsServiceMissing(serviceName))
                {
                    s_log.Warn($"Netfilter repair: '{serviceName}' was removed at the last reboot; installing it");
                    InstallDriverService(serviceName);
                }

                // Reached only when nothing was missing or the install did not throw; an exception
                // jumps to the catch and leaves the value set.
                ClearRepairPending();
                s_log.Info("Netfilter driver repair completed");
            }
            catch (Exception e)
            {
                s_log.Error(e, "Netfilter driver repair failed; it is retried at the next service start");
            }
        }
    }
}
