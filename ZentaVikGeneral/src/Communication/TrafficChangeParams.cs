namespace ZentaVik.Communication
{
    using System;

    /// <summary>
    /// The totals of bytes received and sent over the VPN connection, as the service reports them.
    /// </summary>
    [Serializable]
    public class TrafficChangeParams
    {
        public UInt64 BytesReceived { get; set; }

        public UInt64 BytesSend { get; set; }
    }
}
