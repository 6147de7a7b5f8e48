/*
 * A view model for one VPN location in the UI's location lists. It wraps a service-side Location
 * record and passes its values through as properties. It adds UI state (selection, connection,
 * quick access, private flag, flag image) and raises change notifications for every property that
 * derives from that state. The WireGuard and OpenVPN configs it is handed are used only to decide
 * whether split tunneling applies. UpdateLocation swaps in a newer record and re-announces the
 * properties read from it.
 */
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using System.Linq;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.WebApiInterface.Tunnels;
using DorlaTor.Languages;

namespace DorlaTor.ViewModel
{

    [System.Diagnostics.DebuggerDisplay("LocationVM: {LocationId} {Name}")]
    public class LocationVm : ViewModelBase
    {
        #region [fields]
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both configs may stay null; they are read only by IsSplitTunnelingEnabled, and either
        /// one having split-tunneling entries is enough.
        /// </summary>
        private WireGuardConfig m_vpn_wireguard_config;
        private OpenVPNConfig m_vpn_openvpn_config = null;

        /// <summary>
        /// Replaced as a whole by UpdateLocation, so every pass-through property reads the latest
        /// record.
        /// </summary>
        private Core.WebApiInterface.Location m_location;

        /// <summary>
        /// Base sort key. The automatic entry reports one less than this, so it sorts ahead of
        /// entries with the same value.
        /// </summary>
        private int _listItemOrder = 10;
        private BitmapImage _flagImage;

        private bool _isQuickAccess;

        private bool _isPrivateLocation;

        private bool _isSelected;
        private bool _isLocationConnected;
        #endregion


        public LocationVm(Core.WebApiInterface.Location location)
        {
            m_location = location;
        }

        #region Properties
        public Core.WebApiInterface.Location Location
        {
            get { return m_location; }
        }

        public virtual string Name => m_location.Name;

        public virtual int ListItemOrder
        {
            get
            {
                // Compared case-insensitively against the localized name of the automatic entry; a
                // null Name counts as empty and never matches.
                var isAutomaticLocation = (Name ?? string.Empty).ToLower() ==
                                          Resources.AutomaticLocation.ToLower();

                // With the default of 10, an entry named like the automatic location returns 9 and
                // every other entry returns 10. The offset is applied on read and never stored.
                return _listItemOrder - (isAutomaticLocation ? 1 : 0);
            }
            set
            {
                if (_listItemOrder == value) return;
                _listItemOrder = value;
                this.RaisePropertyChanged(nameof(ListItemOrder));
            }
        }

        public virtual string ListItemName => Name;

        public virtual BitmapImage ListItemImage => FlagImage;

        public string FlagImageUri => m_location.FlagImage;

        public BitmapImage FlagImage
        {
            get { return _flagImage; }
            set
            {
                if (Equals(_flagImage, value)) return;
                _flagImage = value;
                // ListItemImage is read from FlagImage, so bindings on both must be told.
                RaisePropertyChanged(nameof(ListItemImage));
                RaisePropertyChanged(nameof(FlagImage));
            }
        }

        public virtual bool IsQuickAccess
        {
            get { return _isQuickAccess; }
            set
            {
                if (_isQuickAccess == value) return;
                _isQuickAccess = value;
                // Group depends on this flag, so its binding is refreshed too.
                RaisePropertyChanged(nameof(Group));
                RaisePropertyChanged(nameof(IsQuickAccess));
            }
        }

        public virtual bool IsPrivateLocation
        {
            get { return _isPrivateLocation; }
            set
            {
                if (_isPrivateLocation == value) return;
                _isPrivateLocation = value;
                // IsSharedLocation and Group are both derived from this flag.
                RaisePropertyChanged(nameof(IsSharedLocation));
                RaisePropertyChanged(nameof(Group));
                RaisePropertyChanged(nameof(IsPrivateLocation));
            }
        }

        public virtual bool IsSharedLocation
        {
            get { return !IsPrivateLocation; }
        }

        /// <summary>"Public" for a shared network, "Private" for a private one.</summary>
        public string NetType => IsSharedLocation ? "Public" : "Private";

        /// <summary>A shared network, one the service may pick as the fastest for the automatic entry.</summary>
        public bool IsFastestLocation => IsSharedLocation;

        /// <summary>A network of the list; false for the automatic entry that stands for one.</summary>
        public virtual bool IsVirtualLocation => true;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                // Notifies the combined property first, because it depends on this value.
                RaisePropertyChanged(nameof(IsConnectedAndSelected));
                RaisePropertyChanged(nameof(IsSelected));
            }
        }


        /// <summary>
        /// Quick access takes precedence: an entry that is both quick access and private goes to
        /// QuickAccess. Otherwise it goes to PrivateLocations or SharedLocations by the private
        /// flag.
        /// </summary>
        public virtual LocationGroupVm Group
            => IsQuickAccess ? LocationGroups.QuickAccess
                : IsPrivateLocation ? LocationGroups.PrivateLocations
                : LocationGroups.SharedLocations;


        public virtual string LocationId => m_location.Id;

        public string FlagObjId => m_location.FlagObjId;

        public bool IsLocationConnected
        {
            get => _isLocationConnected;
            set
            {
                if (_isLocationConnected == value) return;
                _isLocationConnected = value;
                RaisePropertyChanged(nameof(IsConnectedAndSelected));
                RaisePropertyChanged(nameof(IsLocationConnected));
            }
        }

        public bool IsConnectedAndSelected => IsLocationConnected && IsSelected;

        public bool IsSplitTunnelingEnabled
        {
            get
            {
                // The location's own flag gates everything. Even when it is set, the result is
                // true only if a stored config actually lists destinations, FQDNs or updatable
                // objects.
                if (!Location.SplitTunnelingEnabled)
                    return false;

                if (m_vpn_openvpn_config != null && HasSplitTunnelingContent(m_vpn_openvpn_config))
                    return true;

                if (m_vpn_wireguard_config != null && HasSplitTunnelingContent(m_vpn_wireguard_config))
                    return true;
                return false;
            }
        }

        private bool HasSplitTunnelingContent(VPNConfigBase config)
        {
            if (config == null)
                return false;

            // Null lists count as empty: the ?. yields null, and null == true is false.
            return config.SplitTunnelingDestinations?.Any() == true
                   || config.SplitTunnelingFQDNs?.Any() == true
                   || config.SplitTunnelingUpdatableObjects?.Any() == true;
        }

        public bool IsDnsFilteringEnabled => Location.DnsFilteringEnabled;

        public bool IsPrivateDnsEnabled => Location.PrivateDNSEnabled;

        #endregion

        #region [called outside this class]

        public void SetWireGuardConfig(WireGuardConfig vc)
        {
            // Raises no notification. IsSplitTunnelingEnabled is next re-announced when
            // UpdateLocation runs.
            this.m_vpn_wireguard_config = vc;
        }

        /// <summary>
        /// Raised when the service has deleted this network; the main page that created the
        /// location takes it out of its lists (MainPageVm.RemoveLocationVm).
        /// </summary>
        public event Action<LocationVm> DeletedByRemoteClient;

        /// <summary>
        /// Marks the location deleted by the service. Called on the main thread, as the lists
        /// bound to the UI are changed there.
        /// </summary>
        public void IsDeletedByRemoteClient() => DeletedByRemoteClient?.Invoke(this);

        public void SetOpenVPNConfig(OpenVPNConfig vc)
        {
            // Like SetWireGuardConfig, this only stores the config for the split-tunneling check.
            this.m_vpn_openvpn_config = vc;
        }

        public void UpdateLocation(Core.WebApiInterface.Location loc)
        {
            this.m_location = loc;
            // These four properties read the swapped record, so their bindings are refreshed.
            // Other pass-through values such as LocationId and FlagImageUri get no notification
            // here.
            RaisePropertyChanged(nameof(IsSplitTunnelingEnabled));
            RaisePropertyChanged(nameof(IsDnsFilteringEnabled));
            RaisePropertyChanged(nameof(IsPrivateDnsEnabled));
            RaisePropertyChanged(nameof(Name));
        }

        #endregion
    }
}
