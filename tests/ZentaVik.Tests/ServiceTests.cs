/*
 * Starts the service controller in-process through a subclass that calls its protected OnStart and
 * OnStop. Tests talk to it only by posting to EventReceiver.ServicePrefix plus a request name,
 * with JSON bodies and JSON results. Events are fetched from the "Events" request and kept in a
 * list. The netsh command lines the service issues are read back through Stubs.Calls(), and the
 * TAP adapter values through the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZentaVik.Communication;
using ZentaVik.VPNServices;

namespace ZentaVik.Tests
{
    /// <summary>
    /// The service as the program joins it, spoken to only over its channel.
    /// </summary>
    [Collection("registry")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Exposes the protected start and stop entry points so the test can drive the service
        /// without a service host.
        /// </summary>
        class TestService : Service.ServiceController
        {
            public void Start() { OnStart(new string[0]); }
            public void Stop() { OnStop(); }
        }

        readonly TestService _service;
        readonly List<JObject> _events = new List<JObject>();

        /// <summary>
        /// Waits up to 10 seconds until GetConnectionStatus answers. A WebException while the
        /// listener is not up yet counts as not ready.
        /// </summary>
        public ServiceTests()
        {
            Stubs.Use();
            GeneralTests.FreshSettings();
            _service = new TestService();
            _service.Start();
            OpenVpnServer.WaitFor(() => { try { return Post("GetConnectionStatus", "") == "\"NoConnection\""; } catch (WebException) { return false; } }, 10);
        }

        /// <summary>
        /// Stops on a separate task with a 15-second limit, so a hanging stop fails the test
        /// instead of blocking it.
        /// </summary>
        public void Dispose()
        {
            Assert.True(System.Threading.Tasks.Task.Run(() => _service.Stop()).Wait(15000), "the service did not stop");
        }

        static string Post(string request, string body)
        {
            using (var web = new WebClient())
                return web.UploadString(EventReceiver.ServicePrefix + request, body);
        }

        /// <summary>
        /// Serializes the argument to JSON. A plain string must be cast to object to be sent as a
        /// quoted JSON string rather than as raw text.
        /// </summary>
        static string Post(string request, object argument)
        {
            return Post(request, JsonConvert.SerializeObject(argument));
        }

        /// <summary>
        /// Appends the newly fetched events to the list, then checks by name and, if a status is
        /// given, by Data.CurrentConnectionStatus.
        /// </summary>
        bool Saw(string name, string status = null)
        {
            using (var web = new WebClient())
                _events.AddRange(JArray.Parse(web.DownloadString(EventReceiver.ServicePrefix + "Events")).Cast<JObject>());
            return _events.Any(e => (string)e["Name"] == name && (status == null || (string)e["Data"]["CurrentConnectionStatus"] == status));
        }

        /// <summary>
        /// Locks all networks, and the GUI side handles disconnects.
        /// </summary>
        static VpnServerConnectionParams Params(int port)
        {
            return new VpnServerConnectionParams
            {
                ServerIp = "127.0.0.1", ServerPort = port, ServerName = "Test", ServerCountry = "Loopback",
                UserName = "tester", UserPassword = "secret", ConnectionString = OpenVpnServer.ClientOptions,
                UserCertificateBasePath = Path.Combine(OpenVpnServer.Folder, "client"), CaCertificateBasePath = Path.Combine(OpenVpnServer.Folder, "ca"),
                NameServer1 = "198.51.100.53", NameServer2 = "198.51.100.54", SecureConnect = true,
                SecureConnectMode = SecureConnectMode.LockAllNetworks, GuiHandlesDisconnects = true
            };
        }

        [Fact]
        public void ConnectsWithDnsAndLockThenDisconnectsAndReverts()
        {
            // Adapters are read before connecting, so each one is checked for the DNS change and
            // its revert.
            var adapters = Helpers.GetAllNetworkAdapters();
            using (var server = new OpenVpnServer())
            {
                Assert.Equal("true", Post("ConnectToVpnServer", Params(server.Port)));
                OpenVpnServer.WaitFor(() => Saw("ConnectionStatusChanged", "Connected"));
                Assert.True(Saw("ConnectionStatusChanged", "Connecting"));
                Assert.Contains(_events, e => (string)e["Name"] == "DebugDataAvailable" && ((string)e["Data"]).Contains("Initialization Sequence Completed"));

                var calls = Stubs.Calls();
                foreach (var adapter in adapters)
                    Assert.Contains(string.Format("netsh interface ip set dnsservers name={0} source=static address=198.51.100.53 register=primary validate=no", adapter), calls);
                // The firewall allows the VPN server and the second name server, and then blocks
                // all outbound traffic by default.
                Assert.Contains(calls, c => c.StartsWith("netsh advfirewall firewall add rule name=ZentaVik_Allow_127.0.0.1 "));
                Assert.Contains(calls, c => c.StartsWith("netsh advfirewall firewall add rule name=ZentaVik_Allow_198.51.100.54 "));
                Assert.Contains("netsh advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound", calls);

                var infos = JObject.Parse(Post("GetLastConnectionInfos", ""));
                Assert.Equal("Test", (string)infos["ServerName"]);
                // The stored connection infos are handed out without the password.
                Assert.Null(infos["UserPassword"]);

                Assert.Equal("true", Post("DisconnectFromVpnServer", true));
                OpenVpnServer.WaitFor(() => Saw("ConnectionStatusChanged", "NoConnection"));
                OpenVpnServer.WaitFor(() => Post("GetConnectionStatus", "") == "\"NoConnection\"");
                // After disconnecting, no adapter keeps a static name server, and the last
                // firewall policy allows outbound traffic again.
                foreach (var adapter in adapters)
                    Assert.Equal("", Helpers.GetNsForAdapter(adapter));
                Assert.Equal("netsh advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound", Stubs.Calls().Last(c => c.Contains("firewallpolicy")));
            }
        }

        [Fact]
        public void AWrongPasswordEndsTheConnectionWhenTheServiceHandlesDisconnects()
        {
            using (var server = new OpenVpnServer())
            {
                var connection = Params(server.Port);
                connection.UserPassword = "wrong";
                // With the service handling disconnects, it ends the connection itself after the
                // auth error.
                connection.GuiHandlesDisconnects = false;
                Assert.Equal("true", Post("ConnectToVpnServer", connection));
                OpenVpnServer.WaitFor(() => Saw("AuthError"));
                Assert.Equal("\"NoConnection\"", Post("GetConnectionStatus", ""));
            }
        }

        [Fact]
        public void LocksWhitelistsAndUnlocksTheInternet()
        {
            Post("LockInternetConnection", "");
            Assert.Equal("true", Post("IsInternetConnectionLocked", ""));
            // The cast selects the JSON overload, so the host arrives as a quoted string.
            Post("WhiteListHonstForConnectionLock", (object)"198.51.100.77");
            Assert.Contains("netsh advfirewall firewall add rule name=ZentaVik_Allow_198.51.100.77 dir=out action=allow remoteip=198.51.100.77", Stubs.Calls());
            Post("UnlockInternetConnection", "");
            Assert.Equal("false", Post("IsInternetConnectionLocked", ""));
            // Unlocking ends with the outbound-allowing policy as the last command.
            Assert.Equal("netsh advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound", Stubs.Calls().Last());
        }

        [Fact]
        public void SetsTheTapAdapter()
        {
            // MediaStatus.Connected is stored as "1", and the MTU as the string "1400".
            Post("SetTapAdapterMediaStatus", MediaStatus.Connected);
            Post("SetTapAdapterMtu", 1400);
            // read before the protocols are corrected on a thread of their own: Mono's registry loses a key
            // that two threads have open at once
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\0042"))
            {
                Assert.Equal("1", key.GetValue("MediaStatus"));
                Assert.Equal("1400", key.GetValue("MTU"));
            }
            // The static address is set before the call returns, while the winsock reset comes
            // later, so it is polled. IPv6 is then unbound from the TAP entry's interface, which
            // is lo by default.
            Post("CorrectTapProtocollsWithParam", true);
            Assert.Contains(Stubs.Calls(), c => c.StartsWith("netsh interface ip set address name=ZentaVik TAP source=static"));
            OpenVpnServer.WaitFor(() => Stubs.Calls().Contains("netsh winsock reset"), 10);
            using (var ipv6 = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Linkage"))
                Assert.DoesNotContain(@"\Device\lo", (string[])ipv6.GetValue("Bind"));
        }

        [Fact]
        public void HandsOutAndClearsTheConnectionLog()
        {
            // Nothing listens on the port, so the log records "Connection refused".
            Assert.Equal("true", Post("ConnectToVpnServer", Params(OpenVpnServer.FreeUdpPort())));
            OpenVpnServer.WaitFor(() => Saw("ConnectionStatusChanged", "ServerNotReachable"));
            Assert.Contains(JArray.Parse(Post("GetConnectionLog", "")), l => ((string)l).Contains("Connection refused"));
            Post("DisconnectFromVpnServer", false);
            OpenVpnServer.WaitFor(() => Post("GetConnectionStatus", "") == "\"NoConnection\"");
            // Clearing the debug log empties what GetConnectionLog returns.
            Post("ClearDebugLog", "");
            Assert.Equal("[]", Post("GetConnectionLog", ""));
        }

        [Fact]
        public void ARequestThatIsNoJsonGetsNoResult()
        {
            // A body that is not valid JSON gets an empty reply and leaves the status unchanged.
            Assert.Equal("", Post("ConnectToVpnServer", "{ not json"));
            Assert.Equal("\"NoConnection\"", Post("GetConnectionStatus", ""));
        }
    }
}
