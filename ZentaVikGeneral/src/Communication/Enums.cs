namespace ZentaVik.Communication
{
    /// <summary>
    /// What the service does when the VPN connection is lost.
    /// </summary>
    public enum ConnectionLostOperation
    {
        None,
        FlushDns,
        NoLock
    }

    /// <summary>
    /// Strict locks every network but the VPN adapter for the whole connection; Soft locks only
    /// until the connection stands.
    /// </summary>
    public enum SecureConnectMode
    {
        Strict = 0,
        LockAllNetworks = 0,
        Soft = 1,
        LockLocalNetworks = 1
    }
}
