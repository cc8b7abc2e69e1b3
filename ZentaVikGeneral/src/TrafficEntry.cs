/*
 * Records one sample of the byte counts sent and received, stamped with the local time at which
 * the sample object is created. A sample either starts at zero or copies the totals carried by a
 * traffic change notification.
 */
namespace ZentaVik.General
{
    using System;

    using ZentaVik.Communication;

    /// <summary>
    /// The traffic entry.
    /// </summary>
    [Serializable]
    public class TrafficEntry
    {
        #region Fields

        /// <summary>
        /// The bytes received.
        /// </summary>
        public UInt64 BytesReceived;

        /// <summary>
        /// The bytes send.
        /// </summary>
        public UInt64 BytesSend;

        /// <summary>
        /// The time stamp.
        /// </summary>
        public DateTime TimeStamp;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TrafficEntry"/> class.
        /// </summary>
        public TrafficEntry()
        {
            // Both constructors stamp the local time of construction, not any time carried by the
            // traffic data.
            this.TimeStamp = DateTime.Now;
            this.BytesSend = 0;
            this.BytesReceived = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TrafficEntry"/> class.
        /// </summary>
        /// <param name="trafficData">
        /// The traffic data.
        /// </param>
        public TrafficEntry(TrafficChangeParams trafficData)
        {
            this.TimeStamp = DateTime.Now;
            // The counters are copied exactly as they arrive; no difference from an earlier sample
            // is computed here.
            this.BytesSend = trafficData.BytesSend;
            this.BytesReceived = trafficData.BytesReceived;
        }

        #endregion
    }
}
