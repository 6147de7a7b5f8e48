// Stand-in (stubs/): the native WFP filtering module that the agent drives next to the NetFilter
// driver is not part of the sources and does not run here. Initialize answers that the module did
// not load, and the rule calls enforce nothing.
using System;
using System.Net.Sockets;

namespace DorlaTor.Core.WfpModuleApi
{
    /// <summary>
    /// The WFP module's rule set: rewritten inside a transaction (clear, then add every rule) and
    /// enforced while Enabled.
    /// </summary>
    public class WfpModuleApi
    {
        private readonly string modulePath;

        public WfpModuleApi(string modulePath)
        {
            this.modulePath = modulePath;
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// Loads the module; false when it cannot be loaded.
        /// </summary>
        public bool Initialize()
        {
            return false;
        }

        public void UnInitialize()
        {
        }

        public void BeginRulesTransaction()
        {
        }

        public void ClearRules()
        {
        }

        public void AddRule(byte[] localAddress, byte[] remoteAddress, byte[] localMask, byte[] remoteMask,
            AddressFamily addressFamily, string processPath, ushort localPortMin, ushort localPortMax,
            ushort remotePortMin, ushort remotePortMax, WfpRuleAction action, Enum direction,
            Enum layerLevel, string name, string description, ushort protocol)
        {
        }

        public void EndRulesTransaction()
        {
        }
    }
}
