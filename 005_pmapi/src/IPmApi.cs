using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using pm.api.constants;

namespace pm.api
{
    /// <summary>
    /// Provides a .NET interface to the Proactive Monitoring (PM) API.
    /// </summary>
    /// <remarks>This interface exposes methods and events for initializing, configuring, and controlling
    /// Proactive Monitoring features within .NET applications. It enables receiving PM event notifications, handling
    /// debug logging, and managing the lifecycle of PM operations. All methods are asynchronous and suitable for use in
    /// modern .NET application architectures. Ensure that the Proactive Monitoring libraries are properly installed and
    /// configured before using this interface.</remarks>
    public interface IPmApi
    {
        /// <summary>
        /// Represents a method that handles notifications of PM events, including the event identifier and associated
        /// data.
        /// </summary>
        /// <remarks>Use this delegate type to subscribe to events that report changes or activities
        /// related to PM features. The event arguments provide both the unique identifier of the event and any
        /// additional data that describes the event context.</remarks>
        /// <param name="eventId">The unique identifier of the event being raised. This value can be used to distinguish between different
        /// event types.</param>
        /// <param name="eventData">A string containing additional data associated with the event. The format and content depend on the specific
        /// event being reported.</param>
        public delegate void PmEventDelegate(Guid eventId, string eventData);

        /// <summary>
        /// Represents a delegate that handles debug log messages, providing information about log severity and the
        /// message.
        /// </summary>
        /// <remarks>Use this delegate to receive notifications when debug log messages are generated in
        /// the Proactive Monitoring API (see Proactive_Monitor_API.md "Object 2"). Register a method matching this signature to capture log output for diagnostics, filtering, or
        /// custom logging behavior.</remarks>
        /// <param name="severity">The severity level of the log message, indicating its importance or type.</param>
        /// <param name="message">The content of the log message.</param>
        public delegate void PmDebugLogDelegate(LogSeverity severity, string message);

        /// <summary>
        /// Occurs when a new debug log message is generated.
        /// </summary>
        /// <remarks>
        /// Subscribe to this event to receive notifications about debug log messages as they are produced.
        /// This can be useful for monitoring application behavior, diagnostics, or capturing log data for analysis.
        /// </remarks>
        public event IPmApi.PmDebugLogDelegate? OnDebugLogMessage;

        /// <summary>
        /// Occurs when a Proactive Monitoring event is received.
        /// </summary>
        /// <remarks>
        /// The delegate receives the event identifier and additional event data as parameters. Ensure that
        /// event handlers are thread-safe, as events may be raised on background threads. Failing to properly handle
        /// exceptions in event handlers may result in lost notifications.
        /// </remarks>
        public event IPmApi.PmEventDelegate? OnPmEvent;

        /// <summary>
        /// Gets a value indicating whether on-demand latency measurement is available.
        /// </summary>
        /// <remarks>
        /// <c>true</c> once a library instance has been initialized and advertises on-demand support;
        /// <c>false</c> before initialization or for libraries built without
        /// <c>PMAPI_EXPORT_ON_DEMAND_INTERFACE</c> (see
        /// Proactive_Monitor_API.md "Object 3").
        /// </remarks>
        bool SupportsOnDemand { get; }

        /// <summary>
        /// Asynchronously initializes the proactive-monitor library with the specified configuration.
        /// </summary>
        /// <remarks>
        /// Wraps <c>pm_initializeLibrary</c> + <c>IPmLibrary::initialize</c>. A library instance
        /// created with the <c>PMAPI_EXPORT_ON_DEMAND_INTERFACE</c> definition also
        /// exposes the <c>IPmOnDemand</c> interface (QI; may be absent for other builds).
        /// </remarks>
        /// <param name="paramsJson">A JSON string containing the parameters for initialization. This typically includes message handling callbacks
        /// or service endpoints.</param>
        Task<bool> InitializeAsync(string paramsJson);

        /// <summary>
        /// Asynchronously applies a new configuration to the initialized proactive-monitor library instance.
        /// </summary>
        /// <param name="configJson">The configuration in pm_config.json schema (see Proactive_Monitor_API.md "Object 5").</param>
        Task<bool> ConfigureAsync(string configJson);

        /// <summary>
        /// Asynchronously starts the proactive-monitor library components.
        /// </summary>
        Task<bool> StartAsync();

        /// <summary>
        /// Asynchronously stops the proactive-monitor library components.
        /// </summary>
        /// <returns>If successful, returns true, otherwise false.</returns>
        Task<bool> StopAsync();

        /// <summary>
        /// Asynchronously releases all resources used by the proactive-monitor library.
        /// </summary>
        Task<bool> UninitializeAsync();

        /// <summary>
        /// Runs a one-shot on-demand latency measurement and returns the result JSON
        /// (see Proactive_Monitor_API.md "Object 8").
        /// </summary>
        /// <remarks>
        /// Callable only after <see cref="InitializeAsync"/> and before
        /// <see cref="UninitializeAsync"/>, with the library active and <see cref="PmData.Os"/>
        /// enabled in the configuration. Wraps <c>IPmOnDemand::measure</c>
        /// with a <c>PmMeasurementCallbackImpl</c>; the async barrier keeps the
        /// native caller-owned payload alive until the result arrives.
        /// Cancellation abandons the native payload and cancels the task.
        /// </remarks>
        /// <param name="data">Flags selecting which components to include. Pass (PmData)0 to defer to PmMeasurementOptions.data.</param>
        /// <param name="cancellationToken">Cooperative cancel; abandons the native payload on cancel.</param>
        /// <returns>The result as a JSON string.</returns>
        /// <exception cref="PmMeasurementException">If on-demand is unsupported, the instance is
        /// not active, or the measurement fails.</exception>
        Task<string> MeasureAsync(PmData data, CancellationToken cancellationToken = default);
    }
}
