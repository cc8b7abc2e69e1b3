/*
 * Runs the OpenVpn client wrapper against a real openvpn server on loopback and records each
 * raised event by name. The tests cover connecting, traffic, disconnecting, and how failures are
 * reported: a wrong password, a missing certificate, an unknown option, and no answer. Tests that
 * need no server connect to a free UDP port where nothing listens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZalbeLio.Components.Theming;
using ZentaVik.Communication;
using ZentaVik.General;
using ZentaVik.VPNServices;

namespace ZentaVik.Tests
{
    /// <summary>
    /// A real OpenVPN server on 127.0.0.1 (Debian's openvpn, run as root), started and ended by its
    /// process id.
    /// </summary>
    public sealed class OpenVpnServer : IDisposable
    {
        /// <summary>
        /// Holds server.conf and the certificate files named below, relative to the application
        /// path.
        /// </summary>
        public static readonly string Folder = Path.Combine(Theming.AppPath, "..", "tests", "ZentaVik.Tests", "openvpn");
        /// <summary>
        /// ifconfig-noexec and route-noexec tell openvpn not to configure the tun interface or
        /// routes, so the client connects without changing the machine's network.
        /// </summary>
        public const string ClientOptions = "client\ndev tun\nproto udp4\nnobind\nifconfig-noexec\nroute-noexec";
        /// <summary>
        /// Each server instance gets its own port.
        /// </summary>
        public readonly int Port = FreeUdpPort();
        private readonly Process _process;

        public OpenVpnServer()
        {
            var ready = new ManualResetEvent(false);
            _process = new Process { StartInfo = new ProcessStartInfo("openvpn", "--config server.conf --port " + Port)
                { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true } };
            // The server counts as ready once it prints "Initialization Sequence Completed". The
            // constructor fails if that takes over 15 seconds.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("Initialization Sequence Completed")) ready.Set(); };
            _process.Start();
            _process.BeginOutputReadLine();
            Assert.True(ready.WaitOne(15000), "the test server did not start");
        }

        /// <summary>
        /// Binds port 0 so the system picks a free port, then releases it when the socket is
        /// disposed.
        /// </summary>
        public static int FreeUdpPort()
        {
            using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds or the time is up. The final check turns a
        /// timeout into an assertion failure, while a condition that becomes true right at the
        /// deadline still passes.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            // Looks the server up again by id, kills it, and waits for it to exit before
            // returning.
            Process.GetProcessById(_process.Id).Kill();
            _process.WaitForExit();
        }
    }

    public class OpenVpnTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh client and an
        /// empty event list.
        /// </summary>
        readonly OpenVpn _vpn = new OpenVpn(Constants.OpenVpnBinPath);
        readonly List<string> _events = new List<string>();

        public OpenVpnTests()
        {
            _vpn.OnConnected += s => Record("Connected");
            _vpn.OnDisconnected += s => Record("Disconnected");
            _vpn.OnAuthError += s => Record("AuthError");
            _vpn.OnCertificateMissing += s => Record("CertificateMissing");
            _vpn.OnOptionsError += s => Record("OptionsError");
            _vpn.OnServerNotReachable += s => Record("ServerNotReachable");
            _vpn.OnTrafficDataAvailable += (r, s) => Record("Traffic");
        }

        void Record(string name) { lock (_events) _events.Add(name); }
        bool Saw(string name) { lock (_events) return _events.Contains(name); }

        bool Connect(int port, string password = "secret", string certificate = "client", string options = OpenVpnServer.ClientOptions)
        {
            return _vpn.ConnectToVpnServer("127.0.0.1", port, "tester", password, Path.Combine(OpenVpnServer.Folder, certificate),
                Path.Combine(OpenVpnServer.Folder, "ca"), options, false, new List<string>(), null);
        }

        [Fact]
        public void ConnectsCountsTrafficAndDisconnects()
        {
            // Records the temporary files present beforehand. After disconnecting, the same set
            // must remain, so the client leaves none of its own behind.
            var files = Directory.GetFiles(Path.GetTempPath(), "ZentaVik-*");
            using (var server = new OpenVpnServer())
            {
                Assert.True(Connect(server.Port));
                // The connect call returns while the status is still Connecting. Connected is
                // reached later.
                Assert.Equal(ConnectionStatus.Connecting, _vpn.ConnectStatus);
                OpenVpnServer.WaitFor(() => _vpn.ConnectStatus == ConnectionStatus.Connected);
                OpenVpnServer.WaitFor(() => Saw("Traffic"), 10);
                // The log is locked while searched, since the wrapper may add to it at the same
                // time.
                lock (_vpn.OpenVpnLog)
                    Assert.Contains(_vpn.OpenVpnLog, l => l.Contains("Initialization Sequence Completed"));

                // Disconnecting sets NoConnection at once and raises Disconnected exactly once.
                _vpn.DisconnectFromVpnServer(true);
                Assert.Equal(ConnectionStatus.NoConnection, _vpn.ConnectStatus);
                Assert.Equal(1, _events.Count(e => e == "Disconnected"));
                Assert.Equal(files, Directory.GetFiles(Path.GetTempPath(), "ZentaVik-*"));
            }
        }

        [Fact]
        public void AWrongPasswordIsAnAuthError()
        {
            using (var server = new OpenVpnServer())
            {
                Assert.True(Connect(server.Port, password: "wrong"));
                // A rejected password raises AuthError and then Disconnected, and never Connected.
                OpenVpnServer.WaitFor(() => Saw("AuthError") && Saw("Disconnected"));
                Assert.Equal(ConnectionStatus.NoConnection, _vpn.ConnectStatus);
                Assert.False(Saw("Connected"));
            }
        }

        [Fact]
        public void AMissingCertificateIsReported()
        {
            // No server is needed: the missing certificate file is reported as such and not as an
            // options error.
            Assert.True(Connect(OpenVpnServer.FreeUdpPort(), certificate: "missing"));
            OpenVpnServer.WaitFor(() => Saw("CertificateMissing") && Saw("Disconnected"));
            Assert.False(Saw("OptionsError"));
        }

        [Fact]
        public void AnUnknownOptionIsAnOptionsError()
        {
            Assert.True(Connect(OpenVpnServer.FreeUdpPort(), options: OpenVpnServer.ClientOptions + "\nno-such-option 1"));
            OpenVpnServer.WaitFor(() => Saw("OptionsError"));
            Assert.Equal(ConnectionStatus.NoConnection, _vpn.ConnectStatus);
        }

        [Fact]
        public void AServerThatDoesNotAnswerIsNotReachable()
        {
            // Nothing listens on the port, so the status becomes ServerNotReachable. Disconnecting
            // afterwards resets it without raising Disconnected.
            Assert.True(Connect(OpenVpnServer.FreeUdpPort()));
            OpenVpnServer.WaitFor(() => Saw("ServerNotReachable"));
            Assert.Equal(ConnectionStatus.ServerNotReachable, _vpn.ConnectStatus);
            _vpn.DisconnectFromVpnServer(false);
            Assert.Equal(ConnectionStatus.NoConnection, _vpn.ConnectStatus);
            Assert.False(Saw("Disconnected"));
        }
    }
}
