/*
 * PolicyFlags turns a PolicyBit mask into five read-only booleans. Each boolean is filled by
 * testing one PolicyBit member with EnumBitHelper.BitTest. Setters are private and the
 * constructors internal, so instances come only from the mask constructor or from Clone.
 * StatusFlags holds four booleans that only code in the same assembly can set.
 */
using System;

namespace PolicyFlagsModel
{
    [Serializable]
    public sealed class PolicyFlags : ICloneable
    {
        #region Members

        private bool _bNetworkFirewall;
        private bool _bPortBlocking;
        private bool _bAutomaticConnectionOnDeviceStartUP;
        private bool _bStopDuringUpdatingTheApplication;
        private bool _bConnectWhenUnauthorizedNetworkIsDetected;

        #endregion

        #region CTOR

        /// <summary>
        /// Leaves all five flags false; Clone uses it and then fills the flags in.
        /// </summary>
        internal PolicyFlags()
        {
        }

        internal PolicyFlags(PolicyBit args)
        {
            // Each flag is tested on its own, so a mask with both NetworkFirewall and PortBlocking
            // bits set yields true for both flags and false for the other three.
            NetworkFirewall = EnumBitHelper.BitTest(args, PolicyBit.NetworkFirewall);
            PortBlocking = EnumBitHelper.BitTest(args, PolicyBit.PortBlocking);
            AutomaticConnectionOnDeviceStartUP = EnumBitHelper.BitTest(args, PolicyBit.AutomaticConnectionOnDeviceStartUP);
            // This property reads the PauseProtectionDuringTheUpdatingTheApp bit, whose name
            // differs from the property's.
            StopDuringUpdatingTheApplication = EnumBitHelper.BitTest(args, PolicyBit.PauseProtectionDuringTheUpdatingTheApp);
            ConnectWhenUnauthorizedNetworkIsDetected = EnumBitHelper.BitTest(args, PolicyBit.ConnectWhenUnauthorizedNetworkIsDetected);
        }

        #endregion

        #region Properties

        public bool NetworkFirewall
        {
            get => _bNetworkFirewall;
            private set => _bNetworkFirewall = value;
        }

        public bool PortBlocking
        {
            get => _bPortBlocking;
            private set => _bPortBlocking = value;
        }

        public bool AutomaticConnectionOnDeviceStartUP
        {
            get => _bAutomaticConnectionOnDeviceStartUP;
            private set => _bAutomaticConnectionOnDeviceStartUP = value;
        }

        public bool StopDuringUpdatingTheApplication
        {
            get => _bStopDuringUpdatingTheApplication;
            private set => _bStopDuringUpdatingTheApplication = value;
        }

        public bool ConnectWhenUnauthorizedNetworkIsDetected
        {
            get => _bConnectWhenUnauthorizedNetworkIsDetected;
            private set => _bConnectWhenUnauthorizedNetworkIsDetected = value;
        }

        #endregion
        #region Clone method

        /// <summary>
        /// Copies the five values one by one into a new instance; because they are plain bools,
        /// later changes to either object cannot affect the other.
        /// </summary>
        public object Clone()
        {
            var securitySetting = new PolicyFlags();
            securitySetting.ConnectWhenUnauthorizedNetworkIsDetected = ConnectWhenUnauthorizedNetworkIsDetected;
            securitySetting.AutomaticConnectionOnDeviceStartUP = AutomaticConnectionOnDeviceStartUP;
            securitySetting.StopDuringUpdatingTheApplication = StopDuringUpdatingTheApplication;
            securitySetting.PortBlocking = PortBlocking;
            securitySetting.NetworkFirewall = NetworkFirewall;

            return securitySetting;
        }


        #endregion
    }
}

namespace StatusFlagsModel
{
    [Serializable]
    public sealed class StatusFlags
    {
        /// <summary>
        /// Internal, so StatusFlags objects can only be created inside this assembly.
        /// </summary>
        internal StatusFlags()
        {
        }

        /// <summary>
        /// The getter is public but the setter internal, so code outside the assembly can read
        /// these values but never change them.
        /// </summary>
        public bool IsAfterConnect { get; internal set; }
        public bool IsPeriodically { get; internal set; }
        public bool IsBeforeConnect { get; internal set; }
        public bool IsBeforeOnBoot { get; internal set; }

    }
}
