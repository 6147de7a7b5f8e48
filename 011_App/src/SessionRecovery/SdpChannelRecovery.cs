/*
 * Decides whether a failed message channel should be reopened, and reopens it. ShouldReopenChannel
 * checks a received message, the channel connection and an optional pre-login store without
 * changing anything. ReopenChannelAsync closes and reopens the channel on a background thread and
 * throws if the channel does not end up Open. The two methods share only the logger, and neither
 * calls the other.
 */
using NLog;
using PreLoginStorage;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.WebApiInterface;
using System;
using System.Threading.Tasks;
using static DorlaTor.Core.Sdp.Models.ChannelConnection;

namespace SessionRecovery
{
    [ObsoleteAttribute("Stays as a temporary solution, until we can fully implement support for ChannelConnection.States.Update when launching the service and UI after reboot.")]
    public static class SdpChannelRecovery
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns true only when all of these hold: there is no restorable pre-login state (a null
        /// store counts as none), the code is a channel-open code, the connection exists and is in
        /// Error, and no authenticated user is set. For example, an authenticated user with an
        /// errored channel gives false.
        /// </summary>
        public static bool ShouldReopenChannel(Message sdpMessage, ChannelConnection channelConnection, InMemoryPreLoginStateStore preLoginStateStore = null)
        {
            bool hasRestorableState = preLoginStateStore?.HasRestorableState() == true;
            return
                !hasRestorableState &&
                sdpMessage.Code.IsAnyOf(SdpChannel.ChannelOpenCodes) &&
                channelConnection != null &&
                channelConnection.State == States.Error &&
                (WebApi.CurrentUser == null || WebApi.CurrentUser is UnauthenticatedUser);
        }

        /// <summary>
        /// Forces the SDP channel to reconnect, which re-exchanges the security keys used to
        /// encrypt/decrypt messages between service and UI.
        /// </summary>
        public async static Task ReopenChannelAsync(SdpChannel sdpChannel)
        {
            // If the state is not Error, the returned task completes at once with nothing done.
            if (sdpChannel.Connection.State == States.Error)
            {
                logger.Info("QuickServiceRestartLoginFix - reopening SDP channel to obtain security keys.");

                await Task.Run(async () =>
                {
                    // The close must finish before the open. WaitForCloseIndefinitely blocks with
                    // no timeout, and running it inside Task.Run keeps that block off the caller's
                    // thread.
                    sdpChannel.TriggerClose();
                    sdpChannel.WaitForCloseIndefinitely();
                    await sdpChannel.TriggerOpen();
                    await sdpChannel.WhenOpenedOrError();

                    // WhenOpenedOrError completes on either outcome, so the state is checked
                    // again. Any state other than Open becomes an ApplicationException, which
                    // surfaces through the awaited task.
                    States channelState = sdpChannel.Connection.State;
                    if (channelState != States.Open)
                    {
                        throw new ApplicationException($"Failed to open SDP channel. State: {channelState}");
                    }
                });
            }
        }
    }
}
