using DpcEventSinks;

namespace DpcEvents;

/// <summary>
/// Event arguments for DPC events.
/// Contains the kind and message for the DPC event.
/// </summary>
public class DpcEventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DpcEventArgs"/> class.
    /// </summary>
    /// <param name="kind">The kind of the event.</param>
    /// <param name="message">The message of the event.</param>
    public DpcEventArgs(DpcEventSink.DpcEventKind kind, string message)
    {
        // Kind is stored as given; for events built by DpcEventSink it is Error, Warning or Debug,
        // matching the event id that was received.
        this.Kind = kind;
        // Message is stored as given; DpcEventSink only raises events whose message is non-empty.
        this.Message = message;
    }

    /// <summary>
    /// Gets or sets the kind of the DPC event.
    /// </summary>
    public DpcEventSink.DpcEventKind Kind { get; set; }

    /// <summary>
    /// Gets or sets the message of the DPC event.
    /// </summary>
    public string Message { get; set; }
}
