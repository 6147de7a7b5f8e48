using System.Collections.Generic;
using Cphsmon.Api.Model;

namespace Zenrora.SelfProtection.ProcessProtection
{
    public interface IProcessProtectionManager
    {
        /// <summary>
        /// Returns the device's process-protection list.
        /// </summary>
        IReadOnlyList<ProtectedProcess> GetProtectedProcesses();
    }
}
