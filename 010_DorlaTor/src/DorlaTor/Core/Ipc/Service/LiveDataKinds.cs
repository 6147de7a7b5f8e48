namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Which live values a measurement asks for; values combine.
/// </summary>
[Flags]
public enum LiveDataKinds
{
    None = 0,
    Latency = 1,
    Counters = 2,
    Metrics = 4,
    Os = 8
}
