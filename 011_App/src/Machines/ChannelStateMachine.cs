/*
 * Tracks a single channel state and, on each change, runs the matching handler from a
 * StateHandlerRegistry before it stores the new state. Reads and changes take the same lock, so a
 * change and its handler run as one step, and readers on other threads wait until it finishes. The
 * machine starts as Disconnected without running that state's handler.
 */
#pragma warning disable MD002
using System;
using System.Collections.Generic;
using NLog;
using Newtonsoft.Json.Linq;

namespace Machines
{
    public class ChannelStateMachine
    {
        private sdpv2.api.constants.ChannelState currentState = sdpv2.api.constants.ChannelState.Disconnected;
        private readonly object lockState = new();
        private Dictionary<sdpv2.api.constants.ChannelState, HashSet<sdpv2.api.constants.ChannelState>> stateTransitions;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly StateHandlers.Registry.StateHandlerRegistry handlerRegistry;

        public ChannelStateMachine(Sessions.Context.SessionContext serviceRegistry, Action<sdpv2.api.constants.ChannelState> reportChannelState)
        {
            handlerRegistry = new StateHandlers.Registry.StateHandlerRegistry(serviceRegistry, reportChannelState);
        }

        /// <summary>
        /// An unregistered state gets a warning here and another from the registry, but ChangeState
        /// still stores it as the current state.
        /// </summary>
        private void HandleState(sdpv2.api.constants.ChannelState newState, JObject data = null)
        {
            var messagingState = handlerRegistry.GetHandler(newState);
            if (messagingState == null)
            {
                Log.Warn($"State: {newState} not handled");
                return;
            }
            messagingState.Write(data);
        }
        public sdpv2.api.constants.ChannelState CurrentState
        {
            get
            {
                lock (lockState)
                {
                    return currentState;
                }
            }
        }

        public void ChangeState(sdpv2.api.constants.ChannelState newState, JObject data = null)
        {
            lock (lockState)
            {
                // The handler runs before the assignment, so if it throws (for example, Connected
                // with data that lacks userId), the old state is kept. A report callback that
                // reads CurrentState on this thread re-enters the lock and still sees the old
                // state.
                HandleState(newState, data);
                currentState = newState;
            }
        }
    }
}
