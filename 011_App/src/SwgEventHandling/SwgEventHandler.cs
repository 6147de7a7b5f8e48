/*
 * Inherits every callback from SwgCallbackHandler unchanged, additionally declares ISwgHost, and
 * passes the reporter to the base.
 */
using DorlaTor.Agent.Analytics;
using SwgCallbacks;


namespace SwgEventHandling
{
    public class SwgEventHandler : SwgCallbackHandler, ISwgHost
    {
        public SwgEventHandler(YarkonEventReporter eventReporter)
            : base(eventReporter)
        {
        }
    }
}
