using System;

namespace StoragePaths
{
    public class GlobalConfigMachineSnapshotStore : IGlobalConfigMachineSnapshotStore
    {
        /// <summary>
        /// Asked on every use, not once: the tenant is the device context's original tenant and
        /// may be null before enrolment.
        /// </summary>
        private readonly Func<string> tenantIdProvider;

        public GlobalConfigMachineSnapshotStore(Func<string> tenantIdProvider)
        {
            this.tenantIdProvider = tenantIdProvider;
        }
    }
}
