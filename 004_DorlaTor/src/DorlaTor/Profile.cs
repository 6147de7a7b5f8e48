/*
 * Profile holds one user's application settings as a plain object that an XML serializer can write
 * and read: public read/write properties and the public name field become elements, and members
 * marked XmlIgnore are left out. Almost every property setter raises
 * Settings.Instance().HasUnsavedChanges, so the shared settings object learns that something needs
 * saving. Some setters do this only when the value changes, and others do it on every assignment.
 * Most accessors carry MethodImplOptions.Synchronized, so they take the lock on this Profile
 * instance and run one at a time. Credentials and keys are kept in their stored form and passed
 * through DataProtector only when the plain values are read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;

namespace DorlaTor
{
    /// <summary>
    /// Serializable marks the type for runtime serialization; the attributes on the members below
    /// decide what the XML serializer writes.
    /// </summary>
    [Serializable]
    public class Profile
    {
        #region fields

        /// <summary>
        /// Starts as BEST_AVAILABLE in both constructors and changes only through the ProtocolType
        /// setter.
        /// </summary>
        private ProtocolType protocolType = ProtocolType.BEST_AVAILABLE;
        /// <summary>
        /// Public field, so the XML serializer writes it directly, and assigning it neither takes
        /// the instance lock nor marks unsaved changes.
        /// </summary>
        public String profileName;
        /// <summary>
        /// Defaults to true; the storeCredentials setter blanks the password whenever this ends up
        /// false.
        /// </summary>
        private bool m_storeCreds = true;
        private bool m_autoStart = false;
        private bool m_startMinimized = false;
        private string m_userName;
        private string m_password;
        private string m_lastSelectedLocation;
        private bool m_isAdvancedMode = false;
        private bool m_sent_conversion_opened = false;
        private bool m_sent_conversion_sign = false;
        private bool m_sent_conversion_connection = false;
        private bool m_sent_conversion_error = false;
        /// <summary>
        /// Stays null until the FavoritesLocations getter first runs, which replaces null with an
        /// empty list.
        /// </summary>
        private List<String> m_favorite;

        /// <summary>
        /// True for a new profile until something assigns IsFirstStart.
        /// </summary>
        private bool isFirstStart = true;
        private string vpnConfigs;
        private DateTime vpnConfigsUpdatedAt;

        private bool warnAboutLocalProxies = true;
        private string latestGeoIpInfo;
        private string pv6StatesJson;
        private bool m_signed_in_atleast_once = false;
        private string previousLaunchVersion;
        private string wifiProbeUrl;
        private bool autoWifiSecurityEnabled; //Signals if the WSA feature is enabled. Kept for backward compatibility of settings. Not in use after v 3.7.0.0
        private bool? networkKillSwitchEnabled; //Obsolete after v 4.0.8
        private bool notifyOnConAndDiscon = false;
        private bool notifyOnReconnect = false;
        private bool sendCrashReports = true;
        private bool updatedDefaultUiSettings = false;
        private bool updatedDefaultServiceSettings = false;
        private bool connectOnLaunch = false;
        private string webApiInstallationId;
        private string tenantId;
        /// <summary>
        /// Holds the token in its stored form: ProtectedSessionToken returns it unchanged, and
        /// SessionToken passes it through DataProtector.Unprotect.
        /// </summary>
        private string sessionToken;
        private string vpnAccessKey;
        private string vpnSecretKey;
        private bool quickLoginEnabled = false;
        /// <summary>
        /// Null until the LastLocations getter first runs, or after null is assigned, so code that
        /// uses the field directly must handle null.
        /// </summary>
        private List<String> lastLocations = null;
        /// <summary>
        /// Backing field for IsPasswordEncryptedAtRest; no other member here reads it.
        /// </summary>
        private bool fw = false;

        #endregion

        #region constructors

        /// <summary>
        /// Parameterless constructor that runs only the field initializers, so profileName stays
        /// null until a value is assigned.
        /// </summary>
        private Profile()
        {
        }

        /// <summary>
        /// Runs the same field initializers as the parameterless constructor, then sets the name;
        /// null is stored as given.
        /// </summary>
        public Profile(String profileName)
        {
            this.profileName = profileName;
        }

        #endregion

        #region properties

        /// <summary>
        /// Holds the locations (Pool.Id) to the favourite servers. NOTE: Favorites are not used any more. LastLocations list is used instead.
        /// </summary>
        [Obsolete("Left for backward compatibility with the old settings file")]
        public List<String> FavoritesLocations
        {
            // Every read raises the unsaved flag, even one that only looks, because callers can
            // change the returned list in place where no setter would notice; an empty list is
            // created on demand, so this never returns null.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                Settings.Instance().HasUnsavedChanges = true;
                if (m_favorite == null) m_favorite = new List<string>();
                return m_favorite;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                m_favorite = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// A collection that holds the user's last selected locations.
        /// </summary>
        public List<String> LastLocations
        {
            // Works like FavoritesLocations: every read marks settings unsaved, because edits to
            // the returned list bypass the setter, and the getter never returns null.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                Settings.Instance().HasUnsavedChanges = true;
                if (lastLocations == null) lastLocations = new List<String>();
                return lastLocations;
            }
            // Accepts null; the next get then replaces it with a new empty list.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                lastLocations = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public String LastUsedLocation
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                // Returns an empty string instead of null, so callers never see null here.
                return m_lastSelectedLocation ?? "";
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Compares against the raw field, not the getter: with the field null, assigning
                // "" counts as a change, stores "" and raises the unsaved flag.
                if (m_lastSelectedLocation != value)
                {
                    m_lastSelectedLocation = value;
                    Settings.Instance().HasUnsavedChanges = true;
                }
            }
        }

        public ProtocolType ProtocolType
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return protocolType;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Change-only pattern: the flag is raised only when the new value differs, so
                // assigning the current value again leaves HasUnsavedChanges as it was. The Sent*,
                // SignedInAtLeastOnce, IsAdvancedMode and StartMinimized setters below follow the
                // same pattern.
                if (this.protocolType != value)
                {
                    protocolType = value;
                    Settings.Instance().HasUnsavedChanges = true;
                }
            }
        }

        public Boolean SentConversionOpened
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return m_sent_conversion_opened;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this.m_sent_conversion_opened != value)
                {
                    m_sent_conversion_opened = value;
                    Settings.Instance().HasUnsavedChanges = true;
                }
            }
        }

        public Boolean SentConversionSignedIn
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return m_sent_conversion_sign;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this.m_sent_conversion_sign != value)
                {
                    m_sent_conversion_sign = value;
                    Settings.Instance().HasUnsavedChanges = true;
                }
            }
        }

        public Boolean SentConversionConnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return m_sent_conversion_connection;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this.m_sent_conversion_connection != value)
                {
                    m_sent_conversion_connection = value;
                    Settings.Instance().HasUnsavedChanges = true;
                }
            }
        }

        public Boolean SentConversionConnectionError
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return m_sent_conversion_error;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this.m_sent_conversion_error != value)
                {
                    m_sent_conversion_error = value;
                    Settings.Instance().HasUnsavedChanges = true;
                }
            }
        }

        public Boolean SignedInAtLeastOnce
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return m_signed_in_atleast_once;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (m_signed_in_atleast_once != value)
                {
                    m_signed_in_atleast_once = value;
                    Settings.Instance().HasUnsavedChanges = true;
                }
            }
        }

        public Boolean IsAdvancedMode
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return m_isAdvancedMode;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this.m_isAdvancedMode != value)
                {
                    m_isAdvancedMode = value;
                    Settings.Instance().HasUnsavedChanges = true;
                }
            }
        }

        public Boolean storeCredentials
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return m_storeCreds;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Compares through the getter, which takes the same instance lock again; Monitor
                // locks are reentrant, so the nested call cannot deadlock.
                if (this.storeCredentials != value)
                {
                    m_storeCreds = value;
                    Settings.Instance().HasUnsavedChanges = true;
                }

                // if the user opts to store their credentials, we don't need to delete their existing credentialss
                if (!m_storeCreds)
                {
                    // Runs on every assignment that leaves the flag false, not only on a change
                    // from true. The password setter raises the unsaved flag only if a non-empty
                    // password was actually stored.
                    password = "";
                }
            }
        }

        public String userName
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return m_userName ?? ""; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Compares through the getter, which turns null into "". With the field null,
                // assigning "" is not a change and the field stays null, while assigning null is
                // seen as a change ("" differs from null) and raises the flag again.
                if (this.userName != value)
                {
                    m_userName = value;
                    Settings.Instance().HasUnsavedChanges = true;
                }
            }
        }

        public String password
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return m_password ?? ""; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Unlike userName, this compares the raw field, so with the field null, assigning
                // "" stores "" and raises the unsaved flag.
                if (this.m_password != value)
                {
                    m_password = value;
                    Settings.Instance().HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// The only stored property here with neither the instance lock nor the unsaved flag, so
        /// changing it alone does not mark settings for saving.
        /// </summary>
        public Boolean IsPasswordEncryptedAtRest
        {
            get { return fw; }
            set { fw = value; }
        }

        public Boolean StartMinimized
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return m_startMinimized;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (this.m_startMinimized != value)
                {
                    m_startMinimized = value;
                    Settings.Instance().HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// Not stored in this object at all: reads and writes go straight to AutoStartRegistry, and
        /// XmlIgnore keeps it out of the XML.
        /// </summary>
        [XmlIgnore]
        public Boolean AutoStart
        {
            get { return AutoStartRegistry.IsEnabled(); }
            set { if (value) AutoStartRegistry.Enable(); else AutoStartRegistry.Disable(); }
        }

        public bool IsFirstStart
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return isFirstStart; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Raises the unsaved flag on every assignment, even when the value is the same;
                // VpnConfigs and the setters down to TenantId do the same, except those that
                // return early when the value is unchanged.
                isFirstStart = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// Serializer-facing view of VpnConfigs: the element name stays "VpnConfigs", but the text
        /// is written as a CDATA section, so the configuration string is emitted without XML
        /// escaping.
        /// </summary>
        [XmlElement("VpnConfigs")]
        public XmlCDataSection VpnConfigsCData
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                // A new XmlDocument is created on each read only to act as the factory for the
                // CDATA node; the node is not kept.
                var xmlDoc = new XmlDocument();
                XmlCDataSection cdata = xmlDoc.CreateCDataSection(VpnConfigs);
                return cdata;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Loading from XML sets the string through the VpnConfigs setter, so it raises the
                // unsaved flag just like a direct assignment.
                VpnConfigs = value.Value;
            }
        }

        [XmlIgnore]
        public string VpnConfigs
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return vpnConfigs; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                vpnConfigs = value;

                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public DateTime VpnConfigsUpdatedAt
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return vpnConfigsUpdatedAt; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                vpnConfigsUpdatedAt = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public bool WarnAboutLocalProxies
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return warnAboutLocalProxies; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                warnAboutLocalProxies = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public string LatestGeoIpInfo
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return latestGeoIpInfo; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                latestGeoIpInfo = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public string IPv6StatesJson
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return pv6StatesJson; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                pv6StatesJson = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public String PreviousLaunchVersionString
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return previousLaunchVersion; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                previousLaunchVersion = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        [XmlIgnore]
        public Version PreviousLaunchVersion
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return PreviousLaunchVersionString == null ? new Version() : new Version(PreviousLaunchVersionString); }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // The string setter already raises the unsaved flag; setting it here again has no
                // further effect. Version.ToString writes only the parts that are set, so "4.1"
                // reads back as "4.1".
                PreviousLaunchVersionString = value.ToString();
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public string WifiProbeUrl
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return wifiProbeUrl; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                wifiProbeUrl = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        [Obsolete("Not used after v 3.7.0.0")]
        public bool AutoWifiSecurityEnabled
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return autoWifiSecurityEnabled; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                autoWifiSecurityEnabled = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        [Obsolete("Kept only for backward compatibility of settings. Last used in 4.0.8")]
        public bool? NetworkKillSwitchEnabled
        {
            // Nullable, so null is a third state, distinct from false.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return networkKillSwitchEnabled; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                networkKillSwitchEnabled = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public bool NotifyOnConAndDiscon
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return notifyOnConAndDiscon; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Returns early when the value is unchanged, so the unsaved flag is raised only by
                // real changes; the setters through ConnectOnLaunch and the Protected* setters use
                // the same guard.
                if (notifyOnConAndDiscon == value) return;
                notifyOnConAndDiscon = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public bool NotifyOnReconnect
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return notifyOnReconnect; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (notifyOnReconnect == value) return;
                notifyOnReconnect = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public bool SendCrashReports
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return sendCrashReports; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (sendCrashReports == value) return;
                sendCrashReports = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public bool UpdatedDefaultUiSettings
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return updatedDefaultUiSettings; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (updatedDefaultUiSettings == value) return;
                updatedDefaultUiSettings = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public bool UpdatedDefaultServiceSettings
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return updatedDefaultServiceSettings; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (updatedDefaultServiceSettings == value) return;
                updatedDefaultServiceSettings = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public bool ConnectOnLaunch
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return connectOnLaunch; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (connectOnLaunch == value) return;
                connectOnLaunch = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public string WebApiInstallationId
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return webApiInstallationId; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                webApiInstallationId = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public string TenantId
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return tenantId; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                tenantId = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// Null, empty or whitespace-only stored values are returned as they are, for example "  "
        /// comes back as "  ". Anything else is passed to DataProtector.Unprotect on every read. It
        /// reads the field without the instance lock and is excluded from XML, so only the stored
        /// form is saved.
        /// </summary>
        [XmlIgnore]
        public string SessionToken
            => string.IsNullOrWhiteSpace(sessionToken)
                ? sessionToken
                : DataProtector.Unprotect(sessionToken);

        /// <summary>
        /// Serialized property holding the stored token form; loading and ClearAuthData both go
        /// through this setter.
        /// </summary>
        public string ProtectedSessionToken
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return sessionToken; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (sessionToken == value) return;
                sessionToken = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// Same scheme as SessionToken: whitespace or null passes through, and any other value is
        /// unprotected on each read.
        /// </summary>
        [XmlIgnore]
        public string VpnAccessKey
            => string.IsNullOrWhiteSpace(vpnAccessKey)
                ? vpnAccessKey
                : DataProtector.Unprotect(vpnAccessKey);

        public string ProtectedVpnAccessKey
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return vpnAccessKey; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (vpnAccessKey == value) return;
                vpnAccessKey = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// Same scheme as SessionToken, applied to the stored secret key.
        /// </summary>
        [XmlIgnore]
        public string VpnSecretKey
            => string.IsNullOrWhiteSpace(vpnSecretKey)
                ? vpnSecretKey
                : DataProtector.Unprotect(vpnSecretKey);

        public string ProtectedVpnSecretKey
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return vpnSecretKey; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (vpnSecretKey == value) return;
                vpnSecretKey = value;
                Settings.Instance().HasUnsavedChanges = true;
            }
        }

        public bool QuickLoginEnabled
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return quickLoginEnabled; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (quickLoginEnabled != value)
                {
                    quickLoginEnabled = value;
                    Settings.Instance().HasUnsavedChanges = true;
                }
            }
        }

        #endregion properties

        /// <summary>
        /// Reads the field directly, without the instance lock. Null or "" is returned unchanged,
        /// so a null field gives null here, unlike the password getter, which gives "". Any other
        /// value goes through DataProtector.UnprotectPassword, not the Unprotect method used for
        /// the keys and token.
        /// </summary>
        public string GetUnprotectedPassword()
        {
            return !string.IsNullOrEmpty(m_password)
                ? DataProtector.UnprotectPassword(m_password)
                : m_password;
        }

        /// <summary>
        /// Clears through the setters, so each one raises the unsaved flag only when its value
        /// changes. The password, tenant and installation id are left as they are; the password is
        /// cleared only through storeCredentials.
        /// </summary>
        public void ClearAuthData()
        {
            ProtectedVpnAccessKey = null;
            ProtectedVpnSecretKey = null;
            ProtectedSessionToken = null;
            // Because the userName setter compares through its getter, assigning null raises the
            // unsaved flag again even when the name is already null.
            userName = null;
        }
    }
}
