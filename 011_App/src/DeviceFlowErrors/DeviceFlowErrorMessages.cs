/*
 * Turns error code strings into fixed English messages through one static method that keeps no
 * state, so callers can use it at any time and in any order. Matching is exact and case-sensitive,
 * and any code without a case gets a generic message.
 */
namespace DeviceFlowErrors
{
    /// <summary>
    /// Provides access to the DeviceFlowErrorMessages class.
    /// </summary>
    public static class DeviceFlowErrorMessages
    {
        /// <summary>
        /// Each case label is compared to errorCode exactly, so "access_denied" gives the
        /// user-denied text while "Access_Denied" or an empty string gives "Unknown error". The
        /// returned string is never null.
        /// </summary>
        public static string GetErrorMessage(string errorCode)
        {

            string result;

            switch (errorCode)
            {

                case "access_denied":

                    result = "Access was denied by the user";

                    break;
                case "invalid_request":

                    result = "The request is missing a required parameter or is malformed";

                    break;
                case "unauthorized_client":

                    result = "The client is not authorized";

                    break;
                case "invalid_grant":

                    result = "The authorization grant is invalid or expired";

                    break;
                case "expired_token":

                    result = "The token has expired";

                    break;
                // Polling codes such as slow_down and authorization_pending only get text here;
                // the method has no side effects and changes nothing about how a caller retries.
                case "slow_down":

                    result = "Polling too frequently";

                    break;
                case "authorization_pending":

                    result = "Authorization is still pending";

                    break;
                case "forbidden":

                    result = "The request is forbidden";

                    break;
                case "cancelled":

                    result = "The operation was cancelled by the user";

                    break;
                case "timeout":

                    result = "The operation timed out";

                    break;
                case "invalid_response":

                    result = "The response from the server was invalid";

                    break;
                case "network_unavailable":

                    result = "Network is unavailable";

                    break;
                case "parsing_error":

                    result = "Error parsing the response";

                    break;
                // Catches every unlisted code, and a null errorCode too, since a string switch
                // sends null to default; this keeps result assigned on every path.
                default:

                    result = "Unknown error";

                    break;
            }

            return result;
        }
    }
}
