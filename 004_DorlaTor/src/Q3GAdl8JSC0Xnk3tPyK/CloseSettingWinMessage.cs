namespace Q3GAdl8JSC0Xnk3tPyK
{
    using GalaSoft.MvvmLight.Messaging;

    /// <summary>
    /// Sent when the user has applied the settings; carries no data, the settings view closes on
    /// its type alone.
    /// </summary>
    internal class CloseSettingWinMessage : MessageBase
    {
    }
}
