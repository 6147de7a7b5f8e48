/*
 * Lists the security identifiers of the user profiles registered on the machine by reading the
 * subkey names of the ProfileList key under HKEY_LOCAL_MACHINE. It drops the LocalSystem,
 * LocalService and NetworkService accounts. If the key cannot be opened or is absent, the result
 * is an empty list rather than an exception.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace UserProfileSids
{
    internal static class UserProfileSidReader
    {
        private const string ProfileListPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every user profile SID listed under the ProfileList registry key,
        /// except the built-in service accounts.
        /// </summary>
        public static List<string> GetUserProfileSids()
        {
            List<string> sids = new List<string>();
            RegistryKey profileList;
            try
            {
                // The 64-bit registry view is requested explicitly, so the key is read from that
                // view whatever the bitness of the process.
                profileList = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(ProfileListPath);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "[UserProfileSids] Failed to open " + ProfileListPath + " registry key");
                return sids;
            }
            if (profileList == null)
            {
                Logger.Warn("[UserProfileSids] " + ProfileListPath + " registry key not found");
                return sids;
            }

            // Disposes the ProfileList handle once its subkey names have been read into the array.
            using (profileList)
            {
                string[] subKeys = profileList.GetSubKeyNames();
                Logger.Info("[UserProfileSids] GetAll: found [" + string.Join(", ", subKeys) + "]");
                foreach (string sid in subKeys)
                {
                    if (!IsServiceAccountSid(sid))
                    {
                        sids.Add(sid);
                    }
                }
            }
            Logger.Info("[UserProfileSids] GetAll: passed filter [" + string.Join(", ", sids) + "]");
            return sids;
        }

        private static bool IsServiceAccountSid(string sid)
        {
            try
            {
                SecurityIdentifier identifier = new SecurityIdentifier(sid);
                // Only these three well-known account SIDs count as service accounts; every other
                // valid SID is kept.
                return identifier.IsWellKnown(WellKnownSidType.LocalSystemSid)
                    || identifier.IsWellKnown(WellKnownSidType.LocalServiceSid)
                    || identifier.IsWellKnown(WellKnownSidType.NetworkServiceSid);
            }
            catch (ArgumentException e)
            {
                Logger.Warn(e, "[UserProfileSids] IsServiceAccountSid: '" + sid + "' is not a valid SID, skipping it");
                // Returning true means a subkey name that is not a valid SID string is dropped
                // from the result, just as a service account is.
                return true;
            }
        }
    }
}
