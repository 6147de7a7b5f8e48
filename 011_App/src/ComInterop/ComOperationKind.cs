namespace ComInterop
{
    /// <summary>
    /// The operation ComInterop.IComCommand.SendCommand passes as a 32-bit unsigned value; no caller
    /// names an operation, so none is listed.
    /// </summary>
    public enum ComOperationKind : uint
    {
    }
}
