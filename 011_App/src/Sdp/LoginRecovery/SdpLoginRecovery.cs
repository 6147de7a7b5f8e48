/*
 * Reopens an SDP channel that is stuck in the UPDATE state while no authenticated user is present,
 * so the channel can obtain security keys again. A caller first asks IsChannelReopenNeeded about
 * an incoming message and the current connection. If that returns true, it awaits
 * RestartLoginAsync, which closes the channel, waits for the close to finish, opens it again and
 * fails unless the connection ends up OPENED.
 */
using NLog;
using System.Threading.Tasks;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.WebApiInterface;

namespace Sdp.LoginRecovery
{
    /// <summary>
    /// Introduces a temporary solution to QuickServiceRestartLoginFix by reopening the SDP channel.
    /// Temporary in the sense that this should be fixed by listening to <see cref="ChannelConnection.States.UPDATE"/>
    /// statuses when launching the service and UI process.
    /// </summary>
    [System.Obsolete(
        "Stays as a temporary solution, until we can fully implement support for ChannelConnection.States.Update" +
        " when launching the service and UI after reboot.")]
    public static class SdpLoginRecovery
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns true only when all four checks pass: the message code is one of the channel-open
        /// codes, a connection exists, its state is UPDATE, and the current user is null or
        /// unauthenticated. A null connection gives false instead of throwing, because the null
        /// check comes before the State read.
        /// </summary>
        public static bool IsChannelReopenNeeded(Message sdpMessage, ChannelConnection channelConnection)
        {
            return sdpMessage.Code.IsAnyOf(SdpChannel.ChannelOpenCodes) &&
                   channelConnection != null &&
                   channelConnection.State == ChannelConnection.States.UPDATE &&
                   (WebApi.CurrentUser == null || WebApi.CurrentUser is UnauthenticatedUser);
        }

        public static async Task RestartLoginAsync(SdpChannel sdpChannel)
        {
            // Checks the state again, so a call made after the channel has left UPDATE does
            // nothing.
            if (sdpChannel.Connection.State != ChannelConnection.States.UPDATE)
            {
                return;
            }
            Log.Info("QuickServiceRestartLoginFix - reopening SDP channel to obtain security keys.");
            // The close wait blocks with no timeout, so the whole sequence runs on a thread-pool
            // task instead of the caller's thread.
            await Task.Run(async () =>
                {
                    sdpChannel.TriggerClose();
                    // The close must finish before TriggerOpen, so the open starts from a closed
                    // channel.
                    sdpChannel.WaitForCloseIndefinitely();
                    sdpChannel.TriggerOpen();
                    await sdpChannel.WhenOpenedOrError();
                    var state = sdpChannel.Connection.State;
                    // Any state other than OPENED after the wait, such as an error state, becomes
                    // an exception that reaches the caller through the awaited task.
                    if (state != ChannelConnection.States.OPENED)
                    {
                        throw new System.ApplicationException($"Failed to open SDP channel. State: {state}");
                    }
                }
            );
        }
    }
}
