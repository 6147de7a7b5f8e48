/*
 * Wraps a tunnel status error: NoError stores the enum's default value and Failed stores
 * StateError, and the private constructor makes these two the only ways to build one.
 */
using DorlaTor.Core.EventReporters;

namespace TunnelErrors
{
    public class TunnelStatusResult
    {
        private readonly TunnelStatusError error;

        public TunnelStatusError Error()
        {
            return error;
        }

        private TunnelStatusResult(TunnelStatusError statusError)
        {
            error = statusError;
        }

        public static TunnelStatusResult NoError()
        {
            // default(TunnelStatusError) is the enum member whose value is zero.
            return new TunnelStatusResult(default(TunnelStatusError));
        }

        public static TunnelStatusResult Failed()
        {
            return new TunnelStatusResult(TunnelStatusError.StateError);
        }
    }
}
