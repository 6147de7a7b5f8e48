/*
 * Deletes each schema key listed in Constants.SupportedSchemas from per-user classes hives,
 * working through raw advapi32 and ntdll calls on handles rather than RegistryKey methods.
 * RemoveUrlSchemaHandlers opens HKEY_USERS, UserHiveSids collects the SIDs, CleanupUserClasses
 * opens each SID_Classes hive, and DeleteHandlerKey removes a schema key depth first, since a key
 * with subkeys cannot be deleted. Keys are opened with the open-link option so that a registry
 * symbolic link is handled as itself. Failures while removing keys are logged rather than thrown,
 * and a failure anywhere in a schema's subtree leaves that schema key in place.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using NLog;
using DorlaTor.Core.Misc;

namespace UrlSchemaCleanup;

/// <summary>
/// Removes the product's URL schema handlers from the class hive of every user hive found
/// under <c>HKEY_USERS</c>.
/// </summary>
internal static class UrlSchemaCleaner
{
    /// <summary>
    /// The schema key itself is depth 0, so 33 levels can be walked. Past that the whole schema is
    /// left in place, because the failure propagates upward.
    /// </summary>
    private const int MaxKeyDepth = 32;

    private const string ClassHiveSuffix = "_Classes";

    /// <summary>
    /// Registry key names are limited to 255 characters, so 256 characters hold any name plus its
    /// terminator.
    /// </summary>
    private const int MaxNameLength = 256;

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Visits the class hive of every user hive; a failure to open the hives is logged.
    /// </summary>
    public static void RemoveUrlSchemaHandlers()
    {
        try
        {
            using (RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            {
                RemoveFromUserHives(users);
            }
        }
        catch (Exception exception)
        {
            Logger.Warn(exception, "Failed to open the user hives, url schema handlers left registered");
        }
    }

    /// <summary>
    /// Returns the total number of top-level schema keys removed; for example, two user SIDs with
    /// two schemas removed each give 4.
    /// </summary>
    internal static int RemoveFromUserHives(RegistryKey users)
    {
        var sids = UserHiveSids(users);
        var removed = 0;
        foreach (var sid in sids)
        {
            // Passes the raw handle so each native open is relative to HKEY_USERS; the handle
            // stays owned by users.
            removed += CleanupUserClasses(users.Handle, sid);
        }

        Logger.Info($"Removed {removed} url schema handler(s) across {sids.Count} user hive(s)");
        return removed;
    }

    /// <summary>
    /// A hive name with the <c>_Classes</c> suffix folds onto its SID, so each user is
    /// visited once.
    /// </summary>
    private static HashSet<string> UserHiveSids(RegistryKey users)
    {
        var sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in users.GetSubKeyNames())
        {
            // Example: "S-1-5-21-1-2-3_Classes" and "S-1-5-21-1-2-3" both yield the same SID,
            // which the case-insensitive set stores once.
            var sid = name.EndsWith(ClassHiveSuffix, StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - ClassHiveSuffix.Length)
                : name;
            if (IsSidLike(sid))
            {
                sids.Add(sid);
            }
        }

        return sids;
    }

    private static bool IsSidLike(string value)
    {
        if (!value.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // After the S-1- prefix only ASCII digits and hyphens are allowed, so "S-1-5-18" passes
        // and ".DEFAULT" fails.
        var rest = value.AsSpan("S-1-".Length);
        for (var index = 0; index < rest.Length; index++)
        {
            var character = rest[index];
            if (!char.IsAsciiDigit(character) && character != '-')
            {
                return false;
            }
        }

        return true;
    }

    private static int CleanupUserClasses(SafeRegistryHandle users, string sid)
    {
        // A SID without a loaded classes hive gives file-not-found, which OpenKey does not log,
        // and that SID contributes 0.
        using (var classes = OpenKey(users, sid + ClassHiveSuffix, "user classes hive"))
        {
            if (classes == null)
            {
                return 0;
            }

            var removed = 0;
            foreach (var schema in Constants.SupportedSchemas)
            {
                // Only top-level schema keys are counted; nested subkeys removed along the way are
                // not.
                if (DeleteHandlerKey(classes, schema, 0))
                {
                    removed++;
                }
            }

            return removed;
        }
    }

    /// <summary>
    /// Walks the handler's own subkeys so non-empty handlers are removable too. A symbolic
    /// link's target must not be removed, so the walk stops at links and removes only the
    /// link itself.
    /// </summary>
    private static bool DeleteHandlerKey(SafeRegistryHandle parent, string name, int depth)
    {
        if (depth > MaxKeyDepth)
        {
            Logger.Warn($"Url schema key '{name}' not removed, nesting deeper than {MaxKeyDepth} keys");
            return false;
        }

        using (var key = OpenKey(parent, name, "url schema key '" + name + "'"))
        {
            if (key == null)
            {
                return false;
            }

            if (IsSymbolicLink(key))
            {
                Logger.Warn("Url schema key '" + name + "' is a registry symbolic link, removing the link itself");
            }
            else
            {
                // Each child is deleted before the next one is enumerated. The first failure
                // returns false at once, leaving this key and its remaining children in place.
                while (EnumerateName(key, out var child))
                {
                    if (DeleteHandlerKey(key, child, depth + 1))
                    {
                        continue;
                    }

                    return false;
                }
            }

            // NtDeleteKey returns an NTSTATUS rather than a Win32 code. Zero means success in
            // both, so the comparison with ErrorSuccess holds, and the log prints the status in
            // hex.
            var status = NativeRegistryMethods.NtDeleteKey(key);
            if (status != NativeRegistryMethods.ErrorSuccess)
            {
                Logger.Warn($"Failed to remove url schema key '{name}', status 0x{status:X8}");
                return false;
            }

            return true;
        }
    }

    private static SafeRegistryHandle OpenKey(SafeRegistryHandle parent, string name,
        string description)
    {
        // Opening with OpenLinkOption makes a symbolic link open as the link key rather than as
        // its target, which IsSymbolicLink relies on.
        var status = NativeRegistryMethods.RegOpenKeyExW(parent, name, NativeRegistryMethods.OpenLinkOption,
            NativeRegistryMethods.KeyAccess, out var handle);
        if (status == NativeRegistryMethods.ErrorSuccess)
        {
            return handle;
        }

        // The marshalled handle is disposed even on failure. File-not-found is expected for absent
        // keys and is not logged.
        handle.Dispose();
        if (status != NativeRegistryMethods.ErrorFileNotFound)
        {
            Logger.Warn($"Failed to open {description}, error {status}");
        }

        return null;
    }

    private static bool IsSymbolicLink(SafeRegistryHandle key)
    {
        var type = 0;
        var size = 0;
        // A null data pointer with size 0 asks only for the type. Success and more-data both mean
        // the value exists, and only a REG_LINK type counts.
        var status = NativeRegistryMethods.RegQueryValueExW(key, NativeRegistryMethods.SymbolicLinkValueName,
            IntPtr.Zero, out type, IntPtr.Zero, ref size);
        return (status == NativeRegistryMethods.ErrorSuccess || status == NativeRegistryMethods.ErrorMoreData) &&
               type == NativeRegistryMethods.RegLink;
    }

    /// <summary>
    /// Enumerates index zero on every call rather than incrementing; after a removal the set
    /// shifts, and enumerating forward would skip the entry that moved into slot zero.
    /// </summary>
    private static bool EnumerateName(SafeRegistryHandle key, out string name)
    {
        var buffer = new StringBuilder(MaxNameLength);
        var capacity = MaxNameLength;
        var status = NativeRegistryMethods.RegEnumKeyExW(key, 0, buffer, ref capacity, IntPtr.Zero, IntPtr.Zero,
            IntPtr.Zero, IntPtr.Zero);
        // Any non-success status, including no more items or a name that is too long, ends the
        // enumeration.
        if (status != NativeRegistryMethods.ErrorSuccess)
        {
            name = null;
            return false;
        }

        name = buffer.ToString();
        return true;
    }

    private static class NativeRegistryMethods
    {
        public const int ErrorSuccess = 0;

        public const int ErrorFileNotFound = 2;

        public const int ErrorMoreData = 234;

        public const int RegLink = 6;

        // REG_OPTION_OPEN_LINK
        public const int OpenLinkOption = 8;

        // DELETE | KEY_WOW64_64KEY | KEY_ENUMERATE_SUB_KEYS | KEY_QUERY_VALUE
        public const int KeyAccess = 65801;

        public const string SymbolicLinkValueName = "SymbolicLinkValue";

        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", ExactSpelling = true, CharSet = CharSet.Unicode,
            SetLastError = true)]
        public static extern int RegOpenKeyExW(SafeRegistryHandle key, [MarshalAs(UnmanagedType.LPWStr)] string subKey,
            int options, int desiredAccess, out SafeRegistryHandle result);

        [DllImport("advapi32.dll", EntryPoint = "RegEnumKeyExW", ExactSpelling = true, CharSet = CharSet.Unicode,
            SetLastError = true)]
        public static extern int RegEnumKeyExW(SafeRegistryHandle key, int index,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, ref int nameSize,
            IntPtr reserved, IntPtr className, IntPtr classSize, IntPtr lastWrite);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", ExactSpelling = true, CharSet = CharSet.Unicode,
            SetLastError = true)]
        public static extern int RegQueryValueExW(SafeRegistryHandle key, [MarshalAs(UnmanagedType.LPWStr)] string valueName,
            IntPtr reserved, out int type, IntPtr data, ref int dataSize);

        [DllImport("ntdll.dll", EntryPoint = "NtDeleteKey", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int NtDeleteKey(SafeRegistryHandle key);
    }
}
