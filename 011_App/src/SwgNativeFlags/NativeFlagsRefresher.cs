using System;
using System.Threading;
using System.Threading.Tasks;
using SwgNativeFlagsModel;

namespace SwgNativeFlagsSync
{
    /// <summary>
    /// Pushes changed feature flags to the SWG module. The module's initialization reads the flags
    /// with ReadFlagsAsync and holds the gate until ReleaseGate, so no refresh runs while it starts;
    /// RefreshIfChangedAsync applies flags only when they differ from those last applied.
    /// </summary>
    public class NativeFlagsRefresher
    {
        private readonly Func<NativeFlags> getFlags;
        private readonly Func<NativeFlags, Task<bool>> applyFlags;
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private NativeFlags? appliedFlags;

        public NativeFlagsRefresher(Func<NativeFlags> getFlags, Func<NativeFlags, Task<bool>> applyFlags)
        {
            this.getFlags = getFlags;
            this.applyFlags = applyFlags;
        }

        /// <summary>
        /// Takes the gate and returns the flags the module starts with; the caller must call
        /// ReleaseGate.
        /// </summary>
        public async Task<NativeFlags> ReadFlagsAsync()
        {
            await gate.WaitAsync();
            var flags = getFlags();
            appliedFlags = flags;
            return flags;
        }

        public void ReleaseGate()
        {
            gate.Release();
        }

        public Task RefreshAsync() => RefreshAsync(false);

        public Task RefreshIfChangedAsync() => RefreshAsync(true);

        private async Task RefreshAsync(bool onlyIfChanged)
        {
            await gate.WaitAsync();
            try
            {
                var flags = getFlags();
                // Before the module has started there is nothing to refresh: it reads the flags
                // when it starts.
                if (onlyIfChanged && (appliedFlags == null || appliedFlags == flags))
                {
                    return;
                }
                if (await applyFlags(flags))
                {
                    appliedFlags = flags;
                }
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
