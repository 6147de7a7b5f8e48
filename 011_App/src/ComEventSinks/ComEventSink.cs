/*
 * Subscribes a managed sink of type TSink to events of a COM object through its connection point.
 * The constructor looks up the connection point for the interface id, Advise registers the sink
 * and keeps the cookie, and Unadvise and Dispose use that cookie to disconnect. COM errors are
 * logged rather than thrown.
 */
using System;
using System.Runtime.InteropServices;
using NLog;
using ComInterop;

namespace ComEventSinks
{
    public class ComEventSink<TSink> : IDisposable
    {
        private readonly Logger logger;
        private IConnectionPoint connectionPoint;
        /// <summary>
        /// A zero cookie means no active subscription, which Unadvise checks.
        /// </summary>
        private uint cookie;

        public ComEventSink(object container, Guid interfaceId)
        {
            logger = LogManager.GetCurrentClassLogger();
            try
            {
                ((IConnectionPointContainer)container).FindConnectionPoint(ref interfaceId, out connectionPoint);
            }
            catch (COMException e)
            {
                logger.Error("Failed to create connection point: " + e.Message);
            }
        }

        public bool Advise(TSink sink)
        {
            if (connectionPoint != null)
            {
                try
                {
                    connectionPoint.Advise(sink, out cookie);
                    // A zero cookie is treated as a failed subscription.
                    return cookie != 0;
                }
                catch (COMException e)
                {
                    logger.Error("Failed to advise connection point: " + e.Message);
                }
            }
            return false;
        }

        public void Unadvise()
        {
            if (connectionPoint != null && cookie != 0)
            {
                try
                {
                    connectionPoint.Unadvise(cookie);
                    // The reset stops a later Unadvise or Dispose from reusing a stale cookie.
                    cookie = 0;
                }
                catch (COMException e)
                {
                    logger.Error("Failed to unadvise connection point: " + e.Message);
                }
            }
        }

        public void Dispose()
        {
            if (connectionPoint != null)
            {
                Unadvise();
                // Unadvise runs first because it still needs the connection point.
                Marshal.ReleaseComObject(connectionPoint);
            }
        }
    }
}
