/*
 * Handles an SDP channel found in the Update state when no authenticated user is present.
 * ShouldReopenChannel decides, from an incoming message and the channel state, whether this case
 * applies. RestartLoginAsync then closes the channel, waits for the close, reopens it and waits
 * until it is open or has failed.
 */
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.WebApiInterface;
using System;
using System.Threading.Tasks;

using static DorlaTor.Core.Sdp.SdpChannel;

namespace QuickRestartLogin
{
    [Obsolete("Stays as a temporary solution, until we can fully implement support for ChannelConnection.States.Update when launching the service and UI after reboot.")]
    public static class QuickServiceRestartLoginFix
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public static bool ShouldReopenChannel(Message msg, ChannelConnection state)
        {
            // All conditions must hold: the message code is one of ChannelOpenCodes, the state is
            // non-null and in Update, and the current user is null or an UnauthenticatedUser. A
            // null state returns false rather than throwing.
            return EnumExtensions.IsAnyOf(msg.Code, ChannelOpenCodes) && state != null && state.State == ChannelConnection.States.Update && (WebApi.CurrentUser is null || WebApi.CurrentUser is UnauthenticatedUser);
        }

        public static async Task RestartLoginAsync(SdpChannel sdpChannel)
        {
            // Does nothing unless the channel is in Update. The sequence runs on the thread pool,
            // so the synchronous WaitForCloseIndefinitely call does not run on the caller's
            // thread, and closing finishes before TriggerOpen. Any state other than Open
            // afterwards throws ApplicationException, which reaches the caller through the
            // returned task.
            if (sdpChannel.Connection.State == ChannelConnection.States.Update)
            {
                QuickServiceRestartLoginFix.Log.Info("QuickServiceRestartLoginFix - reopening SDP channel to obtain security keys.");

                await Task.Run(async () =>
                {
                    sdpChannel.TriggerClose();
                    sdpChannel.WaitForCloseIndefinitely();
                    sdpChannel.TriggerOpen();
                    await sdpChannel.WhenOpenedOrError();
                    var currentState = sdpChannel.Connection.State;
                    if (currentState != ChannelConnection.States.Open)
                        throw new ApplicationException(string.Format("Failed to open SDP channel. State: {0}", currentState));
                });
            }
        }
    }
}
