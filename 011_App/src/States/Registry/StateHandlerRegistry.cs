/*
 * Builds one handler for each registered channel state and looks them up by state. Each handler
 * gets a callback that reports its own state, so whether a state is reported depends on that
 * handler's Write. Disconnected and Connected report after handling, Error reports only for Fatal
 * or Config severity, and Connecting never reports.
 */
#pragma warning disable MD002
using System;
using System.Collections.Generic;
using NLog;

namespace StateHandlers.Registry
{
    public class StateHandlerRegistry
    {
        private readonly Logger log;
        private readonly Dictionary<sdpv2.api.constants.ChannelState, StateHandlers.Base.StateHandlerBase> handlers;

        public StateHandlerRegistry(Sessions.Context.SessionContext serviceRegistry, Action<sdpv2.api.constants.ChannelState> reportChannelState)
        {
            log = LogManager.GetCurrentClassLogger();
            // Only these four states are registered, and all four handlers share the same session
            // context.
            handlers = new Dictionary<sdpv2.api.constants.ChannelState, StateHandlers.Base.StateHandlerBase>
            {
                [sdpv2.api.constants.ChannelState.Disconnected] = new StateHandlers.Disconnected.DisconnectedStateHandler(serviceRegistry, () => reportChannelState(sdpv2.api.constants.ChannelState.Disconnected)),
                [sdpv2.api.constants.ChannelState.Connected] = new StateHandlers.Connected.ConnectedStateHandler(serviceRegistry, () => reportChannelState(sdpv2.api.constants.ChannelState.Connected)),
                [sdpv2.api.constants.ChannelState.Error] = new StateHandlers.Error.ErrorStateHandler(serviceRegistry, () => reportChannelState(sdpv2.api.constants.ChannelState.Error)),
                [sdpv2.api.constants.ChannelState.Connecting] = new StateHandlers.Empty.EmptyStateHandler(serviceRegistry, () => reportChannelState(sdpv2.api.constants.ChannelState.Connecting))
            };
        }

        /// <summary>
        /// Returns the handler as IJsonSettingsWriter. For any unregistered state it logs a warning
        /// and returns null, which ChannelStateMachine checks for.
        /// </summary>
        public JsonSettings.IJsonSettingsWriter GetHandler(sdpv2.api.constants.ChannelState state)
        {
            if (handlers.TryGetValue(state, out var handler))
            {
                return handler;
            }
            else
            {
                log.Warn($"Unknown state ID: {state}");
                return null;
            }
        }
    }
}
