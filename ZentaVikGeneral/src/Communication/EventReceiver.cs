/*
 * ServiceOn starts an MCSimpleWebServer that calls HandleRequest for each request; the service's
 * OnXxx methods only queue notifications, a request for Events drains that queue as one JSON
 * array, and any other path names an event field whose subscribers run with the JSON body as
 * argument. The notification list is the shared state, and each access to it holds its lock.
 */
namespace ZentaVik.Communication
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Reflection;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    using ZalbeLio.Components.MCWebServer;
    using ZentaVik.VPNServices;

    /// <summary>
    /// The service's end of the GUI's channel, over HTTP on the loopback: POST /Name (an event's name
    /// without "On") with the handler's argument as JSON is answered with the handler's result as
    /// JSON; the service's notifications are queued and GET /Events hands them out.
    /// </summary>
    public class EventReceiver
    {
        public const string ServicePrefix = "http://127.0.0.1:8886/";

        /// <summary>
        /// StringEnumConverter makes enums such as ConnectionStatus travel as names, e.g.
        /// "Connected", in both directions.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };

        private readonly List<ServiceNotification> _mNotifications = new List<ServiceNotification>();
        private MCSimpleWebServer _mServer;

        /// <summary>
        /// Each event's compiler-made backing field has the event's own name and HandleRequest
        /// finds it by reflection, so POST /ConnectToVpnServer reaches OnConnectToVpnServer and
        /// renaming an event changes its path; each event here takes at most one argument.
        /// </summary>
        public event Func<VpnServerConnectionParams, bool> OnConnectToVpnServer;
        public event Func<bool, bool> OnDisconnectFromVpnServer;
        public event Func<ConnectionStatus> OnGetConnectionStatus;
        public event Func<bool> OnIsInternetConnectionLocked;
        public event Action OnLockInternetConnection;
        public event Action OnUnlockInternetConnection;
        public event Func<string[]> OnGetConnectionLog;
        public event Action<ConnectionLostOperation> OnLockInternetConnectionOnConnectionLoose;
        public event Func<VpnServerLastConnectionInfos> OnGetLastConnectionInfos;
        public event Func<NameServerChangeParams, bool> OnChangeNameServer;
        public event Action OnRevertAllNameServerChanges;
        public event Action<string> OnWhiteListHonstForConnectionLock;
        public event Action<MediaStatus> OnSetTapAdapterMediaStatus;
        public event Action<int> OnSetTapAdapterMtu;
        public event Action OnCorrectTapProtocolls;
        public event Action<bool> OnCorrectTapProtocollsWithParam;
        public event Action OnClearDebugLog;

        public void ServiceOn()
        {
            _mServer = new MCSimpleWebServer(HandleRequest, ServicePrefix);
            _mServer.Run();
            Notify("ServiceOn", null);
        }

        public void ServiceOff()
        {
            // ServiceOff is queued before the server stops and the queue is not cleared, so it is
            // handed out together with a later ServiceOn.
            Notify("ServiceOff", null);
            if (_mServer != null)
                _mServer.Stop();
            _mServer = null;
        }

        public void OnConnectionStatusChanged(ConnectionStatusChangedEventArgs param) { Notify("ConnectionStatusChanged", param); }

        public void OnTrafficChanged(TrafficChangeParams param) { Notify("TrafficChanged", param); }

        public void OnDebugDataAvailable(string debugData) { Notify("DebugDataAvailable", debugData); }

        public void OnTlsError() { Notify("TlsError", null); }

        public void OnAuthError() { Notify("AuthError", null); }

        public void OnCertificateMissing() { Notify("CertificateMissing", null); }

        public void OnTapUpdateRequired() { Notify("TapUpdateRequired", null); }

        public void OnConnectionDropped() { Notify("ConnectionDropped", null); }

        public void OnMtuError() { Notify("MtuError", null); }

        public void OnNetShRouteError() { Notify("NetShRouteError", null); }

        private void Notify(string name, object data)
        {
            // Data is kept by reference and serialized only when Events is fetched, so later
            // changes to it show in the output.
            lock (_mNotifications)
                _mNotifications.Add(new ServiceNotification { Name = name, Data = data });
        }

        /// <summary>
        /// One dispatch for every request: the event named by the path gets the body as its argument.
        /// </summary>
        private string HandleRequest(HttpListenerContext context)
        {
            // The match is case-sensitive and ignores the query string; "/events" finds no field
            // and gets an empty string.
            var name = context.Request.Url.AbsolutePath.Trim('/');
            if (name == "Events")
                lock (_mNotifications)
                {
                    // Serializing and clearing under one lock means no notification added in
                    // between is lost; the output looks like [{"Name":"TlsError","Data":null}].
                    var events = JsonConvert.SerializeObject(_mNotifications, JsonSettings);
                    _mNotifications.Clear();
                    return events;
                }

            var field = GetType().GetField("On" + name, BindingFlags.Instance | BindingFlags.NonPublic);
            var handler = field == null ? null : field.GetValue(this) as Delegate;
            // An event without subscribers has a null field and, like any non-POST request, gets
            // an empty reply.
            if (handler == null || context.Request.HttpMethod != "POST")
                return String.Empty;

            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = reader.ReadToEnd();

                // The delegate's Invoke signature gives the argument type, e.g. bool for
                // DisconnectFromVpnServer with body "true"; for parameterless events the body is
                // read and ignored.
                var parameters = handler.GetType().GetMethod("Invoke").GetParameters();
                var args = parameters.Length == 0
                    ? new object[0]
                    : new[] { JsonConvert.DeserializeObject(body, parameters[0].ParameterType, JsonSettings) };
                // Action events yield the JSON text "null"; a multicast delegate returns its last
                // subscriber's result. Only JsonException is caught, so an exception from a
                // subscriber leaves this method wrapped in TargetInvocationException.
                return JsonConvert.SerializeObject(handler.DynamicInvoke(args), JsonSettings);
            }
            catch (JsonException ex)
            {
                Debug.WriteLine(String.Format("COULD NOT READ THE REQUEST {0}: {1}", name, ex.Message));
                return String.Empty;
            }
        }

        private class ServiceNotification
        {
            public string Name { get; set; }

            public object Data { get; set; }
        }
    }
}
