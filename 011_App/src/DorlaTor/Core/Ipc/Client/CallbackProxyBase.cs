namespace DorlaTor.Core.Ipc.Client
{
    /// <summary>
    /// Base of a holder of one callback interface's sink (CallbackGateway); it holds nothing of its
    /// own.
    /// </summary>
    public abstract class CallbackProxyBase<TCallback>
    {
    }
}
