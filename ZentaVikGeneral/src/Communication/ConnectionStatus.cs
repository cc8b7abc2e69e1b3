namespace ZentaVik.Communication
{
    /// <summary>
    /// The state of the VPN connection as the service reports it to the GUI.
    /// </summary>
    public enum ConnectionStatus
    {
        NoConnection,
        Connecting,
        Connected,
        ConnectedError,
        Disconnecting,
        DisconnectWhile,
        ServerNotReachable,
        OptionsError
    }
}
