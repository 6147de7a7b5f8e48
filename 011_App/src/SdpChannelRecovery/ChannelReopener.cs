/*
 * Decides whether an SDP channel should be closed and reopened, and performs that reopen for a
 * connection in the Updated state. ShouldReopenChannel is the check and RestartLoginFixAsync is
 * the action, which does nothing unless the connection is Updated.
 */
using System;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.WebApiInterface;

namespace SdpChannelRecovery
{
    [Obsolete("Stays as a temporary solution, until we can fully implement support for ChannelConnection.States.Update when launching the service and UI after reboot.")]
    public static class ChannelReopener
    {
        private static readonly Logger logger;

        /// <summary>
        /// True only if the store is null or its nsPnu6GrT5W returns false, the message code is a
        /// channel-open code, the connection is non-null and Updated, and no authenticated user is
        /// set.
        /// </summary>
        public static bool ShouldReopenChannel(Message message, ChannelConnection connection, IPreLoginSessionStore preLoginSessionStore = null) =>
            !(preLoginSessionStore?.nsPnu6GrT5W() ?? false) &&
            message.Code.IsAnyOf(SdpChannel.ChannelOpenCodes) &&
            connection is { State: ChannelConnection.States.Updated } && (WebApi.CurrentUser is null || WebApi.CurrentUser is UnauthenticatedUser);

        public static async Task RestartLoginFixAsync(SdpChannel sdpChannel)
        {
            if (sdpChannel.Connection.State != ChannelConnection.States.Updated)
            {
                return;
            }
            logger.Info("QuickServiceRestartLoginFix - reopening SDP channel to obtain security keys.");

            // Runs on the thread pool because WaitForCloseIndefinitely blocks, and the close must
            // finish before TriggerOpen starts.
            await Task.Run(async () =>
                            {
                                sdpChannel.TriggerClose();
                                sdpChannel.WaitForCloseIndefinitely();

                                await sdpChannel.TriggerOpen();
                                await sdpChannel.WhenOpenedOrError();

                                var state = sdpChannel.Connection.State;
                                // Any final state other than Open, an error included, reaches the
                                // awaiting caller as an ApplicationException.
                                if (state != ChannelConnection.States.Open)
                                    throw new ApplicationException($"Failed to open SDP channel. State: {state}");
                            });
        }

        static ChannelReopener()
        {
            logger = LogManager.GetCurrentClassLogger();
        }
    }
}
