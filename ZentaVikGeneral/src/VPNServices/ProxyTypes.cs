namespace ZentaVik.VPNServices
{
    /// <summary>
    /// The proxies OpenVPN can connect through (http-proxy, socks-proxy).
    /// </summary>
    public enum ProxyServerType
    {
        None,
        Http,
        Socks
    }

    /// <summary>
    /// The authentication methods of OpenVPN's http-proxy.
    /// </summary>
    public enum ProxyAuthType
    {
        None,
        Basic,
        Ntlm
    }
}
