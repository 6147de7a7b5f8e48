namespace DorlaTor.Core.SwgAlwaysOn
{
    /// <summary>
    /// Base of the SwgAlwaysOn configuration object (GenericConfig); nothing built reads a setting
    /// of it.
    /// </summary>
    public class GenericConfigBase
    {
    }
}
