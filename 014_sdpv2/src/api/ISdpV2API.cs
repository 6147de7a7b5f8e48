using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using sdpv2.api.constants;

namespace sdpv2.api
{
    /// <summary>
    /// Managed surface over the native library. Initialize must succeed before any other call, and
    /// UnInitialize returns the object to the uninitialized state.
    /// </summary>
    public interface ISdpV2API
    {
        /// <summary>
        /// Callback delegate for events emitted by the SDPv2-API native library.
        /// </summary>
        /// <param name="eventId">
        /// GUID identifying which event was emitted; match against the constants exposed in
        /// <see cref="sdpv2.api.model.event_ids"/>.
        /// </param>
        /// <param name="eventData">
        /// JSON-encoded payload associated with the event. May be <c>null</c> when the event
        /// carries no payload.
        /// </param>
        public delegate void SdpV2EventDelegate(Guid eventId, string eventData);

        /// <summary>
        /// Event raised when an event is received from SDPv2-API library.
        /// </summary>
        event SdpV2EventDelegate? OnSDPv2Event;

        /// <summary>
        /// Gets the list of available events supported by the SDPv2-API library.
        /// </summary>
        List<Guid> AvailableEvents { get; }

        /// <summary>
        /// Initializes and loads the SDPv2-API native library. Must be called before any other
        /// method on the API surface (including <see cref="Connect"/> and
        /// <see cref="ReconnectWithStatus"/>).
        /// </summary>
        /// <example>
        /// <code>
        /// if (!await api.Initialize()) { throw new InvalidOperationException("Failed to init library."); }
        /// </code>
        /// </example>
        Task<bool> Initialize();

        /// <summary>
        /// Removes the SDPv2-API native library and frees its resources. After this call, the
        /// channel is back to the uninitialized state; another <see cref="Initialize"/> is
        /// required before any further use.
        /// </summary>
        /// <example>
        /// <code>
        /// await api.UnInitialize();
        /// </code>
        /// </example>
        Task<bool> UnInitialize();

        /// <summary>
        /// Establishes an SDPv2 connection using the parameters provided in <paramref name="paramsJson"/>.
        /// On success the channel enters the <c>Connected</c> state and
        /// <c>EVENT_ID_SDPV2_STATE_CHANGED</c> is raised. On failure (invalid configuration,
        /// transport refusal, China-license missing on a China tenant) the channel enters the
        /// terminal <c>Error</c> state and the matching
        /// <c>EVENT_ID_SDPV2_STATE_CHANGED</c> payload carries an <c>error_type</c> token that can
        /// be parsed with <see cref="ErrorTypes"/>.
        /// </summary>
        /// <example>
        /// <code>
        /// var cts = new CancellationTokenSource();
        /// bool ok = await api.Connect(paramsJson, cts.Token);
        /// </code>
        /// </example>
        Task<bool> Connect(string paramsJson, CancellationToken? cancellationToken = null);

        /// <summary>
        /// Reconnects to the SDPv2 service using the optional connection parameters. Can be used
        /// to recover from a transient failure (timeout, network error) to which the channel had
        /// entered the <c>Error</c> state.
        /// </summary>
        /// <example>
        /// <code>
        /// await api.Reconnect(paramsJson);
        /// </code>
        /// </example>
        Task<bool> Reconnect(string paramsJson);

        /// <summary>
        /// Reconnects to the SDPv2 service and returns the <see cref="SdpV2Status"/> reported
        /// by the native library. Use this overload when the caller needs to distinguish a
        /// refusal from other failures.
        /// </summary>
        /// <example>
        /// <code>
        /// var status = await api.ReconnectWithStatus(paramsJson);
        /// if (SdpV2Statuses.IsRefusedBeforeDial(status)) { /* channel state did not allow the call */ }
        /// </code>
        /// </example>
        Task<SdpV2Status> ReconnectWithStatus(string paramsJson);

        /// <summary>
        /// Disconnects from the SDPv2 service.
        /// </summary>
        /// <param name="cancellationToken">Optional cancellation token for the async operation.</param>
        /// <returns>True if successful; otherwise, false.</returns>
        Task<bool> Disconnect(CancellationToken? cancellationToken = null);
    }
}
