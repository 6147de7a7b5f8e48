namespace NetworkChangeEvents
{
    /// <summary>
    /// Gets general network changes and changes to one specific interface.
    /// </summary>
    public interface INetworkChangeListener
    {
        void OnNetworkChanged();
        void OnInterfaceChanged(System.Net.NetworkInformation.NetworkInterface networkInterface);
    }
}
