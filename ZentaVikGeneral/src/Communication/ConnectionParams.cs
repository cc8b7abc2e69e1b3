namespace ZentaVik.Communication
{
    using System;
    using System.Collections.Generic;

    using ZentaVik.VPNServices;

    /// <summary>
    /// A change of the connection's status, for the GUI.
    /// </summary>
    [Serializable]
    public class ConnectionStatusChangedEventArgs : EventArgs
    {
        public ConnectionStatus CurrentConnectionStatus { get; set; }

        public string ServerIp { get; set; }

        public string ServerName { get; set; }

        public string ServerCountry { get; set; }
    }

    /// <summary>
    /// Everything the service needs to connect to a VPN server, as the GUI sends it.
    /// </summary>
    [Serializable]
    public class VpnServerConnectionParams
    {
        public string ServerIp { get; set; }

        public int ServerPort { get; set; }

        public string ServerName { get; set; }

        public string ServerCountry { get; set; }

        public string UserName { get; set; }

        public string UserPassword { get; set; }

        public string UserCertificateBasePath { get; set; }

        public string CaCertificateBasePath { get; set; }

        /// <summary>
        /// The server's OpenVPN options.
        /// </summary>
        public string ConnectionString { get; set; }

        public bool AddDefaultRoutes { get; set; }

        /// <summary>
        /// Hosts that are reached past the VPN, through the normal gateway.
        /// </summary>
        public List<string> RoutingExceptions { get; set; }

        public ProxySettings Proxy { get; set; }

        public string NameServer1 { get; set; }

        public string NameServer2 { get; set; }

        public bool SecureConnect { get; set; }

        public SecureConnectMode SecureConnectMode { get; set; }

        public bool DisableIpV6 { get; set; }

        public bool GuiHandlesDisconnects { get; set; }

        public ConnectionLostOperation ConnectionLost { get; set; }

        /// <summary>
        /// Ports blocked while connected.
        /// </summary>
        public List<int> PortBlocks { get; set; }
    }

    /// <summary>
    /// What the GUI shows of the last connection; no credentials.
    /// </summary>
    [Serializable]
    public class VpnServerLastConnectionInfos
    {
        public string ServerIp { get; set; }

        public int ServerPort { get; set; }

        public string ServerName { get; set; }

        public string ServerCountry { get; set; }

        public string NameServer1 { get; set; }

        public string NameServer2 { get; set; }

        public bool SecureConnect { get; set; }

        public SecureConnectMode SecureConnectMode { get; set; }

        public bool DisableIpV6 { get; set; }

        public ConnectionLostOperation ConnectionLost { get; set; }

        public void Assign(VpnServerConnectionParams connectionParams)
        {
            ServerIp = connectionParams.ServerIp;
            ServerPort = connectionParams.ServerPort;
            ServerName = connectionParams.ServerName;
            ServerCountry = connectionParams.ServerCountry;
            NameServer1 = connectionParams.NameServer1;
            NameServer2 = connectionParams.NameServer2;
            SecureConnect = connectionParams.SecureConnect;
            SecureConnectMode = connectionParams.SecureConnectMode;
            DisableIpV6 = connectionParams.DisableIpV6;
            ConnectionLost = connectionParams.ConnectionLost;
        }
    }

    /// <summary>
    /// The name servers to set on one network connection.
    /// </summary>
    [Serializable]
    public class NameServerChangeParams
    {
        public string AdapterNameToChange { get; set; }

        public string NameServer1 { get; set; }

        public string NameServer2 { get; set; }
    }
}
