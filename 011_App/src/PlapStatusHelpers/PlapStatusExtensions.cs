/*
 * Adds an extension method that turns a PlapStatus value from the pre-logon access IPC model into
 * a short English description, called as status.GetDescription(). It keeps no state and only reads
 * its argument. Each status with a case gets fixed text. Any other value falls to a generic
 * string, so the result is never null.
 */
using DorlaTor.Service.PreLogonAccess.IPC.api.model;
namespace PlapStatusHelpers
{
    public static class PlapStatusExtensions
    {
        /// <summary>
        /// PlapStatus is switched on with constant member labels, so it is an enum; the parameter
        /// is a value type and can't be null.
        /// </summary>
        public static string GetDescription(this PlapStatus status)
        {

            string result;

            switch (status)
            {

                case PlapStatus.Authenticating:

                    result = "Authenticating";

                    break;
                case PlapStatus.AuthPending:

                    result = "Authentication pending";

                    break;
                case PlapStatus.Authenticated:

                    result = "Authenticated successfully";

                    break;
                case PlapStatus.Login:

                    result = "Logging in";

                    break;
                case PlapStatus.LoggedIn:

                    result = "Logged in successfully";

                    break;
                case PlapStatus.VpnConnecting:

                    result = "Connecting to VPN";

                    break;
                case PlapStatus.VpnConnected:

                    result = "VPN connected";

                    break;
                // Error is the general failure text, and AuthError, LoginError, VpnError,
                // ConnectivityError and AuthTimeoutError each get their own wording, so two
                // different error statuses never share a description.
                case PlapStatus.Error:

                    result = "An error occurred";

                    break;
                case PlapStatus.AuthError:

                    result = "An authentication error occurred";

                    break;
                case PlapStatus.LoginError:

                    result = "A login error occurred";

                    break;
                case PlapStatus.VpnError:

                    result = "A VPN connection error occurred";

                    break;
                case PlapStatus.ConnectivityError:

                    result = "A connectivity error occurred";

                    break;
                case PlapStatus.AuthTimeoutError:

                    result = "Authentication timed out";

                    break;
                // Reached by any PlapStatus value without a case above, for example an integer
                // outside the declared members cast to the enum, which returns "Unknown status".
                default:

                    result = "Unknown status";

                    break;
            }

            return result;
        }
    }
}
