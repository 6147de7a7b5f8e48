namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Whether secure web gateway protection is on, and whether turning it on failed.
/// </summary>
public class SwgStateAndError
{
    public bool Enabled { get; set; }

    public bool IsError { get; set; }
}
