using Readiness;
using DorlaTor.Core.SwgAlwaysOn;
using System;

namespace ChinaLicenseGating
{
    /// <summary>
    /// Runtime China-license state combining the global configuration and the install parameter.
    /// </summary>
    public sealed class ChinaLicenseGate : ChinaLicenseState
    {
        private readonly object syncRoot = new object();
        private readonly IReadinessProbe installParam;
        private bool? config;
        private volatile bool revoked;

        public ChinaLicenseGate(GlobalConfigManager globalConfigManager, IReadinessProbe installParam)
        {
            if (globalConfigManager == null)
            {
                throw new ArgumentNullException(nameof(globalConfigManager));
            }

            this.installParam = installParam ?? throw new ArgumentNullException(nameof(installParam));
            globalConfigManager.SubscribeToProperty(cfg => cfg.ChinaLicense, this.OnChinaLicenseChanged);
        }

        public bool IsChinaEnabled
        {
            get
            {
                lock (this.syncRoot)
                {
                    // Reads config under the same lock the change handler writes it under, so a
                    // value and its revocation clear are seen together.
                    return this.IsLicenseAllowed(this.config);
                }
            }
        }

        /// <summary>
        /// An explicit cloud setting, true or false, overrides the install parameter; only a null
        /// (unset) config falls back to the registry flag. A refresh in progress forces false
        /// regardless.
        /// </summary>
        public bool IsLicenseAllowed(bool? chinaLicense)
        {
            if (this.revoked)
            {
                return false;
            }

            return chinaLicense ?? this.installParam.IsReady;
        }

        /// <summary>
        /// Returns false if a refresh is already running, so only one caller at a time owns the
        /// revoked window. The winner must call MarkLicenseGranted to restore the normal answer.
        /// </summary>
        public bool MarkLicenseMissing()
        {
            lock (this.syncRoot)
            {
                if (this.revoked)
                {
                    return false;
                }

                this.revoked = true;
                return true;
            }
        }

        public void MarkLicenseGranted()
        {
            lock (this.syncRoot)
            {
                this.revoked = false;
            }
        }

        private void OnChinaLicenseChanged(bool? chinaLicense)
        {
            lock (this.syncRoot)
            {
                this.config = chinaLicense;
                // Only an explicit true clears an ongoing revocation; false or null leave the
                // refresh window in place.
                if (chinaLicense == true)
                {
                    this.revoked = false;
                }
            }
        }
    }
}
