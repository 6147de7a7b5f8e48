namespace FlagStates
{
    /// <summary>
    /// One flag change handed to IFlagStore.ProcessFlagChange; nothing built reads a member of it.
    /// </summary>
    public class FlagChangeArgs
    {
    }
}
