using System;
using System.IO;
using DorlaTor.Core;
using DorlaTor.Core.Storage;
using NLog;
using SwgNativeFlagsModel;

namespace SwgNativeFlagsPersistence
{
    /// <summary>
    /// Keeps the last native flags the backend sent, with the tenant they came for, so that the
    /// SWG module starts with them before the backend config arrives. Flags saved for another
    /// tenant do not load.
    /// </summary>
    public class NativeFlagsStore
    {
        private const string FileName = "swg_native_flags.json";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly Func<string> _tenantIdProvider;
        private readonly FileStorage<Record> _storage;
        private readonly object _sync = new object();

        /// <summary>A null file path keeps the flags in the service's data folder.</summary>
        public NativeFlagsStore(Func<string> tenantIdProvider, string filePath)
        {
            _tenantIdProvider = tenantIdProvider;
            _storage = FileStorage<Record>.ForFile(filePath ?? Path.Combine(DorlaTorProcess.GetAppDataDirectory(), FileName));
        }

        public void Save(NativeFlags flags)
        {
            lock (_sync)
            {
                try
                {
                    _storage.Save(new Record
                    {
                        TenantId = _tenantIdProvider?.Invoke(),
                        EnableHttp2 = flags.IsEnableHttp2(),
                        BlockInvalidCertificate = flags.IsBlockInvalidCertificate(),
                    });
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Failed to save the SWG native flags");
                }
            }
        }

        /// <summary>Null when nothing is saved for the current tenant or the file can't be read.</summary>
        public NativeFlags? Load()
        {
            lock (_sync)
            {
                try
                {
                    var record = _storage.Load();
                    if (record.TenantId == null || record.TenantId != _tenantIdProvider?.Invoke())
                    {
                        return null;
                    }

                    return new NativeFlags(record.EnableHttp2, record.BlockInvalidCertificate);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Failed to load the SWG native flags");
                    return null;
                }
            }
        }

        public class Record
        {
            public string TenantId { get; set; }

            public bool EnableHttp2 { get; set; }

            public bool BlockInvalidCertificate { get; set; }
        }
    }
}
