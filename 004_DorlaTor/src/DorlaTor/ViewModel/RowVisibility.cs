/*
 * Named conditions under which a row is shown, from Always through InternetAccess.
 */
namespace DorlaTor.ViewModel
{
    public enum RowVisibility
    {
        Always,
        SignedIn,
        VpnConnected,
        TrustedNetwork,
        InternetAccess
    }
}
