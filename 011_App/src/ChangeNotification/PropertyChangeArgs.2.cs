using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ChangeNotification;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
[DebuggerNonUserCode]
[GeneratedCode("PropertyChanged.Fody", "3.3.1.0")]
internal static class PropertyChangeArgs
{
    internal static readonly PropertyChangedEventArgs AddedRoutesChanged = new PropertyChangedEventArgs("AddedRoutes");

    internal static readonly PropertyChangedEventArgs AlwaysOnEnabledChanged = new PropertyChangedEventArgs("AlwaysOnEnabled");

    internal static readonly PropertyChangedEventArgs AutoWifiSecurityEnabledChanged =
        new PropertyChangedEventArgs("AutoWifiSecurityEnabled");

    internal static readonly PropertyChangedEventArgs DefaultRouteBackupChanged = new PropertyChangedEventArgs("DefaultRouteBackup");

    internal static readonly PropertyChangedEventArgs DnsLeakFixEnabledChanged = new PropertyChangedEventArgs("DnsLeakFixEnabled");

    internal static readonly PropertyChangedEventArgs EnforcedTrustedSsidsChanged =
        new PropertyChangedEventArgs("EnforcedTrustedSsids");

    internal static readonly PropertyChangedEventArgs IsChangedNotice = new PropertyChangedEventArgs("IsChanged");

    internal static readonly PropertyChangedEventArgs IsLocalPrinterConnectionAllowedChanged =
        new PropertyChangedEventArgs("IsLocalPrinterConnectionAllowed");

    internal static readonly PropertyChangedEventArgs IsNetworkKillSwitchEnabledChanged =
        new PropertyChangedEventArgs("IsNetworkKillSwitchEnabled");

    internal static readonly PropertyChangedEventArgs RasReconnectDelayChanged = new PropertyChangedEventArgs("RasReconnectDelay");

    internal static readonly PropertyChangedEventArgs SnowplowCurrentSessionIdChanged =
        new PropertyChangedEventArgs("SnowplowCurrentSessionId");

    internal static readonly PropertyChangedEventArgs SnowplowPreviousSessionIdChanged =
        new PropertyChangedEventArgs("SnowplowPreviousSessionId");

    internal static readonly PropertyChangedEventArgs TrustedSsidsChanged = new PropertyChangedEventArgs("TrustedSsids");

    internal static readonly PropertyChangedEventArgs TrustedSsidsEnabledChanged =
        new PropertyChangedEventArgs("TrustedSsidsEnabled");

    internal static readonly PropertyChangedEventArgs TrustedWiredNetworksChanged =
        new PropertyChangedEventArgs("TrustedWiredNetworks");

    internal static readonly PropertyChangedEventArgs TrustedWiredNetworksEnabledChanged =
        new PropertyChangedEventArgs("TrustedWiredNetworksEnabled");
}
