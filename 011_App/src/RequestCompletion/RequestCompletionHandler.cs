/*
 * Forwards a request's completion to a RequestSink as an HRESULT. The status is mapped to an
 * HRESULT by one of two HResultMapper methods and passed on together with the request id and a
 * zero pointer. COM errors from the sink are logged and swallowed, while any other exception is
 * logged and rethrown.
 */
#pragma warning disable CS1591
#pragma warning disable CS0436

namespace RequestCompletion
{
    using NLog;
    using System;
    using System.Runtime.InteropServices;

    internal class RequestCompletionHandler
    {
        private readonly RequestSink requestSink;

        private static readonly Logger Log;

        public RequestCompletionHandler(RequestSink sink)
        {
            requestSink = sink;
        }

        public void OnRequestCompleted(string requestId, RequestKind kind, CompletionStatus status)
        {
            try
            {
                int hResult;
                IntPtr result = IntPtr.Zero;
                // Statuses 0 and 1 go through JvU83BNiBo and every other value goes through
                // jyJ8bReX5L. For example, status 2 fails the check and takes the second branch.
                if ((uint)status <= 1u)
                {
                    hResult = HResultMapper.JvU83BNiBo((int)status);
                }
                else
                {
                    hResult = HResultMapper.jyJ8bReX5L((int)status);
                }
                requestSink.e6EfjPOcolY(requestId, result, hResult);
            }
            catch (COMException comException)
            {
                Log.Error("COMException occurred in onRequestCompleted: " + comException.Message);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Unexpected error occurred in onRequestCompleted: " + exception.Message);
                throw;
            }
        }

        static RequestCompletionHandler()
        {
            Log = LogManager.GetLogger("service.swg");
        }
    }
}
#pragma warning restore CS1591
#pragma warning restore CS0436
