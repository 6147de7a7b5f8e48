using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using SwgNativeFlagsModel;

namespace SwgNativeFlagsSync
{
    /// <summary>
    /// Pushes the native flags to the SWG module when they change. The module's initialization
    /// reads the flags it starts with (ReadFlagsAsync) and holds the gate until it is done
    /// (ReleaseGate); refreshes wait for the gate and do nothing before a first read.
    /// </summary>
    public class NativeFlagsRefresher
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly Func<NativeFlags> _readFlags;
        private readonly Func<NativeFlags, Task<bool>> _applyFlags;
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private NativeFlags? _applied;

        public NativeFlagsRefresher(Func<NativeFlags> readFlags, Func<NativeFlags, Task<bool>> applyFlags)
        {
            _readFlags = readFlags;
            _applyFlags = applyFlags;
        }

        /// <summary>Takes the gate and returns the flags the module starts with.</summary>
        public async Task<NativeFlags> ReadFlagsAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            var flags = _readFlags();
            _applied = flags;
            return flags;
        }

        public void ReleaseGate()
        {
            _gate.Release();
        }

        /// <summary>Applies the current flags when they differ from the ones the module has.</summary>
        public Task RefreshIfChangedAsync()
        {
            return RefreshCoreAsync(onlyIfChanged: true);
        }

        /// <summary>Applies the current flags again.</summary>
        public Task RefreshAsync()
        {
            return RefreshCoreAsync(onlyIfChanged: false);
        }

        private async Task RefreshCoreAsync(bool onlyIfChanged)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!_applied.HasValue)
                {
                    return;
                }

                var flags = _readFlags();
                if (onlyIfChanged && flags.Equals(_applied.Value))
                {
                    return;
                }

                Logger.Info($"SWG native flags: HTTP/2 {flags.IsEnableHttp2()}, block invalid certificate {flags.IsBlockInvalidCertificate()}");
                if (await _applyFlags(flags).ConfigureAwait(false))
                {
                    _applied = flags;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to refresh the SWG native flags");
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
