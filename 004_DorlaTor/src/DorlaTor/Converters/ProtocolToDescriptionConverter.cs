/*
 * One-way WPF converter that turns a ProtocolType value into its localized description string from
 * Resources.
 */
using DorlaTor.Languages;
using System;
using System.Globalization;
using System.Windows.Data;
using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Converters
{
    using ProtocolType = global::DorlaTor.Core.Ipc.Model.ProtocolType; // DorlaTor.ProtocolType (the older settings window's) would hide it here

    public class ProtocolToDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any input that is not a ProtocolType, including null, gives an empty string instead
            // of throwing.
            if (value is ProtocolType type)
            {
                switch (type)
                {
                    case ProtocolType.Auto:
                        return Resources.Protocol_Default_Description;
                    case ProtocolType.WireGuard:
                        return Resources.Protocol_WireGuard_Description;
                    case ProtocolType.Ikev2:
                        return Resources.Protocol_IKEv2_Description;
                    case ProtocolType.OpenVPN:
                        return Resources.Protocol_OpenVPN_Description;
                    // Other values, such as an integer cast to ProtocolType outside the four named
                    // cases, also give an empty string.
                    default:
                        return string.Empty;
                }
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A description cannot be turned back into a protocol, so only source-to-target
            // bindings work.
            throw new NotSupportedException();
        }
    }
}
