/*
 * Turns nullable statistics values into display strings, using the em dash for missing, blank or
 * unknown values. Timestamps given to DateAndTime and TimeAndDate are converted from UTC to local
 * time and printed with the current culture's long date pattern, stripped of its weekday, plus the
 * short time pattern. Protocol, tunnel mode, posture, certificate and internet access values map
 * to localized resource strings, and numbers use current-culture formatting.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Languages;

namespace DorlaTor.ViewModel
{
    using ProtocolType = global::DorlaTor.Core.Ipc.Model.ProtocolType; // DorlaTor.ProtocolType (the older settings window's) would hide it here

    internal static class StatisticsFormatting
    {
        /// <summary>
        /// Strips the weekday from a long date pattern: "dddd, MMMM d, yyyy" becomes " MMMM d,
        /// yyyy", which LongDate trims to "MMMM d, yyyy".
        /// </summary>
        private static readonly Regex WeekdayInLongDate = new("\\s*dddd\\s*,?\\s*", RegexOptions.Compiled);

        public static string Text(string? value) =>
            !string.IsNullOrWhiteSpace(value)
                ? value
                : "—";

        /// <summary>
        /// A null profile or blank names trim to an empty string, so UserName is returned instead,
        /// which is null when the profile is null.
        /// </summary>
        public static string FullName(UserProfile? profile)
        {
            string name = (profile?.UserFirstName + " " + profile?.UserLastName).Trim();
            return !string.IsNullOrWhiteSpace(name) ? name : profile?.UserName;
        }

        /// <summary>
        /// A blank first part gives the dash even when the second has text; a blank second is
        /// dropped, so ("Berlin", "") gives "Berlin".
        /// </summary>
        public static string Join(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first))
            {
                return "—";
            }

            return !string.IsNullOrWhiteSpace(second) ? first + ", " + second : first;
        }

        public static string DateAndTime(DateTime? utc)
        {
            if (!utc.HasValue)
            {
                return "—";
            }

            // Input is taken as UTC and shown in local time; the date comes before the time here
            // and after it in TimeAndDate.
            DateTime local = utc.Value.ToLocalTime();
            CultureInfo culture = CultureInfo.CurrentCulture;
            return LongDate(local, culture) + " " + local.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
        }

        public static string TimeAndDate(DateTime? utc)
        {
            if (!utc.HasValue)
            {
                return "—";
            }

            DateTime local = utc.Value.ToLocalTime();
            CultureInfo culture = CultureInfo.CurrentCulture;
            return local.ToString(culture.DateTimeFormat.ShortTimePattern, culture) + ", " + LongDate(local, culture);
        }

        public static string LongDate(DateTime local, CultureInfo culture)
        {
            string noWeekday = WeekdayInLongDate.Replace(culture.DateTimeFormat.LongDatePattern, " ").Trim();
            return local.ToString(noWeekday, culture);
        }

        public static string SoftwareVersion(string? agentVersion, DateTime? installedAt)
        {
            string version = Text(agentVersion);
            // The install time is formatted as given, with no conversion to local time.
            return !installedAt.HasValue ? version : version + " - " + LongDate(installedAt.Value, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The host is trimmed before the label lookup, and a host with no label also shows the
        /// dash.
        /// </summary>
        public static string DataResidency(string? environmentHost) =>
            string.IsNullOrWhiteSpace(environmentHost)
                ? "—"
                : ConfigurationManager.GetDataResidencyLabel(environmentHost.Trim()) ?? "—";

        public static string PublicIp(GeoIpResult? publicIp)
        {
            string? ip = publicIp?.GeoIpInfo?.Ip;
            // The unknown-location placeholder's address shows as the dash, as does a null or
            // blank address through Text.
            return ip != GeoIpHelper.UNKNOWN_GEOIP.Ip ? Text(ip) : "—";
        }

        public static string TunnelProtocol(ProtocolType? selected, ProtocolType? active, bool isRestrictedNetwork)
        {
            // Checks run in order: no selection gives the dash, then a restricted network with
            // OpenVPN active overrides the selected name, then a fixed choice shows its own name.
            if (!selected.HasValue)
            {
                return "—";
            }

            if (isRestrictedNetwork && active == ProtocolType.OpenVPN)
            {
                return Resources.StatisticsScreen_Protocol_OpenVpnLimitedNetwork;
            }

            if (selected.Value != ProtocolType.Auto)
            {
                return ProtocolName(selected) ?? "—";
            }

            // For Auto, an active OpenVPN or WireGuard is combined with the Automatic label
            // through the format resource; any other active value leaves plain Automatic.
            string? chosen = ProtocolName(active);
            return chosen != null
                ? string.Format(Resources.StatisticsScreen_Protocol_AutomaticResolved, Resources.StatisticsScreen_Protocol_Automatic, chosen)
                : Resources.StatisticsScreen_Protocol_Automatic;
        }

        public static string TunnelMode(SplitMode? splitMode)
        {
            if (!splitMode.HasValue)
            {
                return "—";
            }

            switch (splitMode.Value)
            {
                case SplitMode.ThroughVpn:
                    return Resources.StatisticsScreen_TunnelMode_SplitInclude;
                case SplitMode.Outside:
                    return Resources.StatisticsScreen_TunnelMode_SplitExclude;
                // Any value other than ThroughVpn or Outside is shown as full tunnel.
                default:
                    return Resources.StatisticsScreen_TunnelMode_Full;
            }
        }

        public static string Posture(DpcStatusInfo? posture)
        {
            string label;
            switch (posture?.State)
            {
                case SecurityCheckStatus.Passed:
                    label = Resources.StatisticsScreen_Posture_Compliant;
                    break;
                case SecurityCheckStatus.Failed:
                    label = Resources.StatisticsScreen_Posture_NonCompliant;
                    break;
                // Null posture and any state other than Passed or Failed show a dash, so posture is
                // never null past this switch.
                default:
                    return "—";
            }

            // posture is non-null here since the default case returned; the check time is appended
            // when known.
            if (!posture!.LastCheckUtc.HasValue)
            {
                return label;
            }

            return label + " - " + DateAndTime(posture.LastCheckUtc);
        }

        /// <summary>
        /// One decimal place with the current culture, so 12.345 gives "12.3 %" under en-US.
        /// </summary>
        public static string Percent(double? value) =>
            value.HasValue
                ? value.Value.ToString("N1", CultureInfo.CurrentCulture) + " %"
                : "—";

        /// <summary>
        /// Divides by 1,048,576 and rounds to whole units, so 5,242,880 bytes gives "5 MB".
        /// </summary>
        public static string Megabytes(long? bytes) =>
            bytes.HasValue
                ? (bytes.Value / (1024.0 * 1024.0)).ToString("N0", CultureInfo.CurrentCulture) + " MB"
                : "—";

        public static string Packets(long? count) =>
            count.HasValue
                ? count.Value.ToString("N0", CultureInfo.CurrentCulture)
                : "—";

        public static string LatencyAsOf(double? avgMs, DateTime? sampledAtUtc)
        {
            if (!avgMs.HasValue)
            {
                return "—";
            }

            string value = avgMs.Value.ToString("N0", CultureInfo.CurrentCulture) + "ms";
            // A default DateTime counts as no sample, so only the latency is shown.
            return sampledAtUtc.HasValue && sampledAtUtc.Value != default
                ? value + " - " + TimeAndDate(sampledAtUtc)
                : value;
        }

        public static string SwgCertificate(SwgCertificateStatus? status)
        {
            switch (status)
            {
                case SwgCertificateStatus.OK:
                    return Resources.StatisticsScreen_Certificate_Valid;
                case SwgCertificateStatus.MISSING:
                    return Resources.StatisticsScreen_Certificate_Missing;
                case SwgCertificateStatus.EXPIRED:
                    return Resources.StatisticsScreen_Certificate_NotValid;
                // A null status or any other value shows the dash.
                default:
                    return "—";
            }
        }

        public static string InternetAccess(bool? enabled, DateTime? policyReceivedAtUtc)
        {
            if (!enabled.HasValue)
            {
                return "—";
            }

            string value = enabled.Value ? Resources.QuickAccess_Status_On : Resources.QuickAccess_Status_Off;
            // The policy time follows the On or Off label only when it is known.
            return policyReceivedAtUtc.HasValue ? value + " - " + DateAndTime(policyReceivedAtUtc) : value;
        }

        /// <summary>
        /// Returns null for Auto or any other value so each caller picks its own fallback.
        /// </summary>
        private static string? ProtocolName(ProtocolType? protocol)
        {
            switch (protocol)
            {
                case ProtocolType.OpenVPN:
                    return Resources.StatisticsScreen_Protocol_OpenVpn;
                case ProtocolType.WireGuard:
                    return Resources.StatisticsScreen_Protocol_WireGuard;
                default:
                    return null;
            }
        }
    }
}
