using System;

namespace DorlaTor.Core.Misc
{
    /// <summary>
    /// Time-zone names as the backend takes them (IANA, e.g. "Europe/Berlin").
    /// </summary>
    public static class TimeZoneIds
    {
        /// <summary>
        /// The local zone's IANA name; a Windows zone id is mapped through its world ("001")
        /// region, an id that is already an IANA name is returned as it is.
        /// </summary>
        public static string LocalIana => TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, "001", out var ianaId) ? ianaId : TimeZoneInfo.Local.Id;
    }
}
