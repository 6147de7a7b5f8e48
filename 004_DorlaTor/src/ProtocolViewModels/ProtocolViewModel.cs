using System.Globalization;
using DorlaTor.Core.Ipc.Model;
using ProtocolType = DorlaTor.Core.Ipc.Model.ProtocolType; // not the older DorlaTor.ProtocolType
using DorlaTor.Languages;
using GalaSoft.MvvmLight;

namespace ProtocolViewModels
{
    /// <summary>
    /// One protocol of the settings screen's protocol list with its title and description in the
    /// user's language.
    /// </summary>
    public class ProtocolViewModel : ViewModelBase
    {
        private string title;
        private string description;

        public ProtocolViewModel(ProtocolType protocol)
        {
            Protocol = protocol;
            SetLanguage(null);
        }

        public ProtocolType Protocol { get; }

        public string Title
        {
            get => title;
            private set => Set(ref title, value);
        }

        public string Description
        {
            get => description;
            private set => Set(ref description, value);
        }

        /// <summary>Reads the texts again in the given culture (null: the current UI culture).</summary>
        public void SetLanguage(string cultureCode)
        {
            CultureInfo culture = string.IsNullOrEmpty(cultureCode) ? null : CultureInfo.GetCultureInfo(cultureCode);
            string key = Protocol switch
            {
                ProtocolType.WireGuard => "WireGuard",
                ProtocolType.OpenVPN => "OpenVPN",
                ProtocolType.Ikev2 => "IKEv2",
                _ => "Default"
            };
            Title = Resources.ResourceManager.GetString("Protocol_" + key + "_Title", culture);
            Description = Resources.ResourceManager.GetString("Protocol_" + key + "_Description", culture);
        }
    }
}
