using System;

namespace DorlaTor.Core.NamedPipesIpc
{
    public enum IpcMessageType
    {
        MethodCall,
        Response,
        Notification,
        Event
    }

    /// <summary>
    /// One message on an IPC pipe. A call's SubType is "interface full name.method" and its
    /// Content the JSON array of its arguments; a Response names the call in OriginalId and holds
    /// the JSON result, or, when SubType is set, the name and message of the exception the call
    /// threw. A Notification is a callback and has the shape of a call.
    /// </summary>
    public class IpcMessage
    {
        public int Id { get; set; }

        public int OriginalId { get; set; }

        public int ClientPid { get; set; }

        public DateTime UtcTimeStamp { get; set; }

        public IpcMessageType Type { get; set; }

        public string SubType { get; set; }

        public string Content { get; set; }
    }
}
