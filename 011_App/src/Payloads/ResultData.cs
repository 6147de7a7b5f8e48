namespace Payloads
{
    /// <summary>
    /// The RAS connection a PayloadEventArgs carries; nothing built reads a member of it.
    /// </summary>
    public class ResultData
    {
    }
}
