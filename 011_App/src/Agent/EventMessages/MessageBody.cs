namespace Agent.EventMessages
{
    /// <summary>
    /// The body object of an agent event message (for example {"passive":false,"policyTracking":false});
    /// no field of it is read, so it only has to be present.
    /// </summary>
    public class MessageBody
    {
    }
}
