using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.WebApiForSmb
{
    public class SmbWebApiUser : IWebApiUser
    {
        public string Username { get; set; }

        public string VpnUsername { get; set; }

        public string VpnPassword { get; set; }
    }
}
