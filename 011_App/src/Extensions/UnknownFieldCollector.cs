/*
 * Gathers the JSON keys a DowngradeExport carried but this build could not map, walking the root,
 * the machine section and its three sub-objects, then each certificate and each profile with its
 * user profile and user config. Every key becomes a dotted path, so one list shows where each key
 * came from.
 */
using DorlaTor.Core.Updater;
using System.Collections.Generic;

namespace Extensions
{
    internal static class UnknownFieldCollector
    {
        /// <summary>
        /// Flattens every "unknown" JSON key captured in <paramref name="export"/> — fields this build did not
        /// recognise — into one list, each prefixed with the path of the object it was found in.
        /// </summary>
        public static List<string> CollectUnknownFieldNames(DowngradeExport export)
        {
            List<string> unknownFieldNames = new List<string>();
            // The export itself must not be null, because its UnknownFields is read without a
            // check. The root uses an empty prefix, so its keys are added bare, while a key "x"
            // found under machine.tenantInfo becomes "machine.tenantInfo.x".
            AddPrefixedKeys(unknownFieldNames, string.Empty, export.UnknownFields);
            AddPrefixedKeys(unknownFieldNames, "machine", export.Machine?.UnknownFields);
            AddPrefixedKeys(unknownFieldNames, "machine.tenantInfo", export.Machine?.TenantInfo?.UnknownFields);
            AddPrefixedKeys(unknownFieldNames, "machine.ssoConfig", export.Machine?.SsoConfig?.UnknownFields);
            AddPrefixedKeys(unknownFieldNames, "machine.serviceContext", export.Machine?.ServiceContext?.UnknownFields);
            if (export.Certificates != null)
            {
                for (int i = 0; i < export.Certificates.Count; i++)
                {
                    // Null entries are skipped but still use up their index, so a key "y" in the
                    // third certificate is reported as "certificates[2].y".
                    AddPrefixedKeys(unknownFieldNames, $"certificates[{i}]", export.Certificates[i]?.UnknownFields);
                }
            }
            if (export.Profiles != null)
            {
                for (int i = 0; i < export.Profiles.Count; i++)
                {
                    ProfileEntry p = export.Profiles[i];
                    AddPrefixedKeys(unknownFieldNames, $"profiles[{i}]", p?.UnknownFields);
                    AddPrefixedKeys(unknownFieldNames, $"profiles[{i}].userProfile", p?.UserProfile?.UnknownFields);
                    AddPrefixedKeys(unknownFieldNames, $"profiles[{i}].userConfig", p?.UserConfig?.UnknownFields);
                }
            }
            return unknownFieldNames;
        }

        private static void AddPrefixedKeys(List<string> target, string prefix, IDictionary<string, Newtonsoft.Json.Linq.JToken> fields)
        {
            // A missing section or a missing UnknownFields dictionary adds nothing.
            if (fields == null) return;
            foreach (string key in fields.Keys)
            {
                target.Add(string.IsNullOrEmpty(prefix) ? key : prefix + "." + key);
            }
        }
    }
}
