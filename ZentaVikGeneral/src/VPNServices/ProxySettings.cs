namespace ZentaVik.VPNServices
{
    using System;

    /// <summary>
    /// The proxy OpenVPN connects through, as SettingsHolder's Proxy_ settings hold it.
    /// </summary>
    [Serializable]
    public class ProxySettings
    {
        public ProxyServerType ServerType { get; set; }

        public string Address { get; set; }

        public int Port { get; set; }

        public ProxyAuthType AuthType { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
