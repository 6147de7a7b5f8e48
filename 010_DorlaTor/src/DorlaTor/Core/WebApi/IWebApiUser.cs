namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// The user the web API works for, with the VPN credentials that the SDP channel hands out.
    /// </summary>
    public interface IWebApiUser
    {
        string Username { get; }

        string VpnUsername { get; }

        string VpnPassword { get; }
    }

    /// <summary>
    /// No user is signed in.
    /// </summary>
    public class UnauthenticatedUser : IWebApiUser
    {
        public string Username => null;

        public string VpnUsername => null;

        public string VpnPassword => null;
    }
}
