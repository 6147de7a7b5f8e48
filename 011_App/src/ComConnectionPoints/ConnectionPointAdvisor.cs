/*
 * Wraps one COM connection point for an events interface. The constructor casts the given object
 * to IConnectionPointContainer and gets, through KEg2V8kjgcf, the point matching eventsId. Advise
 * registers a sink and keeps the returned cookie, Unadvise detaches it with that cookie, and
 * Dispose detaches before releasing the point. If the constructor fails, the connection point
 * stays null and the other methods do nothing. Caught COMExceptions are logged, not rethrown.
 */
using System;
using System.Runtime.InteropServices;
using NLog;
using UD53vuV7F7H7dbVPkku.bJUsy4VmHjUC49v62QF;

namespace ComConnectionPoints
{
    public class ConnectionPointAdvisor<InterfaceType> : IDisposable
    {
        private readonly Logger logger;
        private IConnectionPoint connectionPoint;
        private uint cookie;

        public ConnectionPointAdvisor(object containingInterface, Guid eventsId)
        {
            logger = LogManager.GetCurrentClassLogger();
            try
            {
                var icpc = (IConnectionPointContainer)containingInterface;
                Guid id = eventsId;
                icpc.KEg2V8kjgcf(ref id, out connectionPoint);
            } catch (COMException e) {
                logger.Error("Failed to create connection point: " + e.Message);
            }
        }

        public bool Advise(InterfaceType sink)
        {
            if (connectionPoint != null)
            {
                try
                {
                    connectionPoint.cyW2VC2yuRR(sink, out cookie);
                    // A zero cookie counts as failure, and Unadvise also reads zero as "not
                    // advised".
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
                    connectionPoint.zSU2VxgRowD(cookie);
                    // The cookie is cleared only after a successful detach, so a failed Unadvise
                    // can be retried later.
                    cookie = 0;
                } catch (COMException e) {
                    logger.Error("Failed to unadvise connection point: " + e.Message);
                }
            }
        }

        public void Dispose()
        {
            if (connectionPoint != null)
            {
                // Unadvise runs first because it still needs the live connection point that the
                // next line releases.
                Unadvise();
                Marshal.ReleaseComObject(connectionPoint);
            }
        }
    }
}
