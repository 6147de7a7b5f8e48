/*
 * Picks a tray icon for a WPF multi-binding from the VPN connection state, whether the network is
 * active and whether the VPN is connected, then passes the chosen path to a shared
 * PackImageConverter to build the image. GetIconPath holds the selection rules, and Convert checks
 * the three bound values before calling it. Converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;
using DorlaTor.Core.Vpn;

namespace App.Converters
{
    /// <summary>
    /// The status to icon converter class.
    /// </summary>
    public class ConnectionIconConverter : IMultiValueConverter
    {
        /// <summary>
        /// Created once in the static constructor and shared by every instance.
        /// </summary>
        private static readonly PackImageConverter _imagePathConverter;
        /// <summary>
        /// Example: with networkIsActive and isVpnConnected both false, the disconnect icon is
        /// returned whatever the state. If either flag is true, Connected gives connected.ico.
        /// States not listed in the switch return null.
        /// </summary>
        public static string GetIconPath(VPNConnectionState state, bool networkIsActive, bool isVpnConnected)
        {
            // Disabled wins always 
            if (!networkIsActive && !isVpnConnected)
            {
                return "/Skin/images/icons/disconnect.ico";
            }

            // Connected wins over internet enabled and others 
            switch (state)
            {
                case VPNConnectionState.Connected:
                    return "/Skin/images/icons/connected.ico";
                case VPNConnectionState.Connecting:
                case VPNConnectionState.Initializing:
                case VPNConnectionState.Switching:
                    return "/Skin/images/icons/connecting.ico";
                case VPNConnectionState.Initialized:
                    return "/Skin/images/icons/app_tray.ico";
            }

            return null;
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Expects exactly three values in this order: state, network flag, VPN flag. Any other
            // count leaves the target unchanged.
            if (values.Length != 3)
            {
                return Binding.DoNothing;
            }

            // Unset values appear while bindings are still unresolved; returning early avoids
            // casting them.
            if (values[0] == DependencyProperty.UnsetValue ||
                values[1] == DependencyProperty.UnsetValue ||
                values[2] == DependencyProperty.UnsetValue)
            {
                return Binding.DoNothing;
            }

            if (values[0] is not VPNConnectionState || values[1] is not bool || values[2] is not bool)
            {
                return Binding.DoNothing;
            }

            string state = GetIconPath((VPNConnectionState)values[0], (bool)values[1], (bool)values[2]);
            
            return _imagePathConverter.Convert(state, targetType, parameter, culture);
        }

        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        static ConnectionIconConverter()
        {
            _imagePathConverter = new PackImageConverter();
        }
    }
}
