using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;

namespace ChangeNotification
{
    [GeneratedCode("PropertyChanged.Fody", "3.3.1.0")]
    [DebuggerNonUserCode]
    internal static class PropertyChangeArgs
    {
        internal static readonly PropertyChangedEventArgs AddedRoutesArgs;

        internal static readonly PropertyChangedEventArgs AlwaysOnEnabledArgs;

        internal static readonly PropertyChangedEventArgs AutoWifiSecEnabledArgs;

        internal static readonly PropertyChangedEventArgs DefaultRouteBackupArgs;

        internal static readonly PropertyChangedEventArgs DnsLeakFixEnabledArgs;

        internal static readonly PropertyChangedEventArgs EnforcedTrustedSsidsArgs;

        internal static readonly PropertyChangedEventArgs IsChangedArgs;

        internal static readonly PropertyChangedEventArgs IsLocalPrinterConnectionAllowedArgs;

        internal static readonly PropertyChangedEventArgs IsNetworkKillSwitchEnabledArgs;

        internal static readonly PropertyChangedEventArgs RasReconnectDelayArgs;

        internal static readonly PropertyChangedEventArgs SnowplowCurrentSessionIdArgs;

        internal static readonly PropertyChangedEventArgs SnowplowPreviousSessionIdArgs;

        internal static readonly PropertyChangedEventArgs TrustedSsidsArgs;

        internal static readonly PropertyChangedEventArgs TrustedSsidsEnabledArgs;

        internal static readonly PropertyChangedEventArgs TrustedWiredNetworksArgs;

        internal static readonly PropertyChangedEventArgs TrustedWiredNetworksEnabledArgs;

        static PropertyChangeArgs()
        {
            AddedRoutesArgs = new PropertyChangedEventArgs("AddedRoutes");
            AlwaysOnEnabledArgs = new PropertyChangedEventArgs("AlwaysOnEnabled");
            AutoWifiSecEnabledArgs = new PropertyChangedEventArgs("AutoWifiSecEnabled");
            DefaultRouteBackupArgs = new PropertyChangedEventArgs("DefaultRouteBackup");
            DnsLeakFixEnabledArgs = new PropertyChangedEventArgs("DnsLeakFixEnabled");
            EnforcedTrustedSsidsArgs = new PropertyChangedEventArgs("EnforcedTrustedSsids");
            IsChangedArgs = new PropertyChangedEventArgs("IsChanged");
            IsLocalPrinterConnectionAllowedArgs = new PropertyChangedEventArgs("IsLocalPrinterConnectionAllowed");
            IsNetworkKillSwitchEnabledArgs = new PropertyChangedEventArgs("IsNetworkKillSwitchEnabled");
            RasReconnectDelayArgs = new PropertyChangedEventArgs("RasReconnectDelay");
            SnowplowCurrentSessionIdArgs = new PropertyChangedEventArgs("SnowplowCurrentSessionId");
            SnowplowPreviousSessionIdArgs = new PropertyChangedEventArgs("SnowplowPreviousSessionId");
            TrustedSsidsArgs = new PropertyChangedEventArgs("TrustedSsids");
            TrustedSsidsEnabledArgs = new PropertyChangedEventArgs("TrustedSsidsEnabled");
            TrustedWiredNetworksArgs = new PropertyChangedEventArgs("TrustedWiredNetworks");
            TrustedWiredNetworksEnabledArgs = new PropertyChangedEventArgs("TrustedWiredNetworksEnabled");
        }
    }
}
