namespace Q3GAdl8JSC0Xnk3tPyK
{
    using GalaSoft.MvvmLight.Messaging;

    /// <summary>
    /// Carries no data; receivers react to its type alone.
    /// </summary>
    internal class UserSettingsChangedMessage : MessageBase
    {
    }
}
