/*
 * Tests the VPN helpers against the netsh, ipconfig and TAP stubs. Each test checks its commands
 * in the stub log through Stubs.Calls and checks registry values the helpers wrote. The firewall
 * test also lists the current rules through the stubbed netsh.
 */
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using Xunit;
using ZalbeLio.Helpers;
using ZentaVik.VPNServices;

namespace ZentaVik.Tests
{
    /// <summary>
    /// These tests share the "registry" collection with SettingsStoreTests, so xUnit runs them one
    /// after another, not in parallel.
    /// </summary>
    [Collection("registry")]
    public class VpnHelperTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with PATH prepared and
        /// an empty stub log.
        /// </summary>
        public VpnHelperTests() { Stubs.Use(); }

        [Fact]
        public void NameServersAreSetReadBackAndReverted()
        {
            // The loopback interface must not be reported as a network adapter.
            Assert.DoesNotContain("lo", Helpers.GetAllNetworkAdapters());
            Assert.True(Helpers.ChangeNsAndNotify("Local Area Connection", "198.51.100.1", "198.51.100.2"));
            // Read-back joins the primary and secondary servers with a comma, with no space.
            var stored = Helpers.GetNsForAdapter("Local Area Connection");
            Assert.Equal("198.51.100.1,198.51.100.2", stored);

            // Passing two empty strings must clear the servers, and read-back then gives an empty
            // string.
            Assert.True(Helpers.ChangeNsAndNotify("Local Area Connection", "", ""));
            Assert.Equal("", Helpers.GetNsForAdapter("Local Area Connection"));
            // The comma-joined value is passed back as the primary server with an empty secondary,
            // and it must read back unchanged.
            Assert.True(Helpers.ChangeNsAndNotify("Local Area Connection", stored, ""));
            Assert.Equal(stored, Helpers.GetNsForAdapter("Local Area Connection"));
            // One of the three changes above must have put the adapter back on DHCP through netsh.
            Assert.Contains("netsh interface ip set dnsservers name=Local Area Connection source=dhcp", Stubs.Calls());

            Helpers.FlushDns();
            // Last() requires the flush to be the final logged command.
            Assert.Equal("ipconfig /flushdns", Stubs.Calls().Last());
        }

        [Fact]
        public void TapAdapterSettingsGoToItsDriverAndNetsh()
        {
            // The TAP stub starts out disconnected.
            Assert.Equal(MediaStatus.Disconnected, Helpers.GetTapV9MediaStatus());
            Helpers.SetAllTapV9MediaStatus(MediaStatus.Connected, true);
            Assert.Equal(MediaStatus.Connected, Helpers.GetTapV9MediaStatus());
            // Passing true with the new status must produce exactly this disable and enable pair
            // on the TAP interface, in this order, and no other command.
            Assert.Equal(new[] { "netsh interface set interface name=ZentaVik TAP admin=disabled", "netsh interface set interface name=ZentaVik TAP admin=enabled" }, Stubs.Calls());

            Helpers.SetAllTapV9Mtu(1400);
            // The stub registers its adapter as instance 0042 under this class key, and the MTU
            // must be written there as the string "1400".
            var adapter = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}\0042";
            using (var key = Registry.LocalMachine.OpenSubKey(adapter))
                Assert.Equal("1400", key.GetValue("MTU"));

            Helpers.SetAllTapStaticIp();
            // StartsWith is used because the static address arguments follow this prefix.
            Assert.StartsWith("netsh interface ip set address name=ZentaVik TAP source=static", Stubs.Calls().Last());
            Helpers.SetAllTapDynamicIp();
            Assert.Equal("netsh interface ip set address name=ZentaVik TAP source=dhcp", Stubs.Calls().Last());

            // The stub maps the TAP adapter onto the loopback interface, so exactly one index is
            // expected: loopback's IPv4 index.
            var loopback = NetworkInterface.GetAllNetworkInterfaces().First(n => n.Id == "lo").GetIPProperties().GetIPv4Properties().Index;
            Assert.Equal(new[] { loopback }, Helpers.GetTapV9InterfaceIndexes());

            // With true, lo must be bound in the IPv4 Bind list and removed from the IPv6 one. The
            // false call below must put the IPv6 binding back.
            Helpers.CorrectProtocollsForAdapter(true, "tap0901");
            using (var ipv4 = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Linkage"))
            using (var ipv6 = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Linkage"))
            {
                Assert.Contains(@"\Device\lo", (string[])ipv4.GetValue("Bind"));
                Assert.DoesNotContain(@"\Device\lo", (string[])ipv6.GetValue("Bind"));
            }
            Helpers.CorrectProtocollsForAdapter(false, "tap0901");
            using (var ipv6 = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Linkage"))
                Assert.Contains(@"\Device\lo", (string[])ipv6.GetValue("Bind"));
        }

        /// <summary>
        /// Runs the stubbed netsh, keeps only the lines that start with "Rule Name:" and drops that
        /// 10-character prefix to get each rule's name.
        /// </summary>
        static string[] Rules()
        {
            return HelperFunctions.ExecuteProcessAndGetResult("netsh", "advfirewall firewall show rule name=all", false).Split('\n')
                .Where(l => l.StartsWith("Rule Name:")).Select(l => l.Substring(10).Trim()).ToArray();
        }

        [Fact]
        public void FirewallLocksAllowsAndUnlocksByType()
        {
            var firewall = new FirewallHelper();
            firewall.LockInternetConnectionIpV4(new[] { "192.0.2.10" });
            firewall.AddExceptionV4("192.0.2.11");
            firewall.LockInternetConnectionIpV6();
            firewall.UnlockInterface(Helpers.GetTapV9InterfaceIndexes());
            firewall.LockPort(25);
            var calls = Stubs.Calls();
            Assert.Contains("netsh advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound", calls);
            Assert.Contains("netsh advfirewall firewall add rule name=ZentaVik_Allow_192.0.2.11 dir=out action=allow remoteip=192.0.2.11", calls);
            Assert.Contains(calls, c => c.StartsWith("netsh advfirewall firewall add rule name=ZentaVik_OpenVpn_Interface_") && c.EndsWith("localip=127.0.0.1"));
            Assert.Contains("netsh advfirewall firewall add rule name=ZentaVik_OpenVpn_Port_25_TCP dir=out action=block protocol=TCP remoteport=25", calls);
            // After these five calls, six rules exist.
            Assert.Equal(6, Rules().Length);

            // Unlocking AllExceptOpenVpn switches outbound traffic back to allowed while inbound
            // stays blocked. Only the three ZentaVik_OpenVpn_ rules remain.
            firewall.UnlockInternetConnection(FirewallHelper.LockType.AllExceptOpenVpn);
            Assert.Equal("netsh advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound", Stubs.Calls().Last());
            Assert.Equal(3, Rules().Length);
            Assert.All(Rules(), r => Assert.StartsWith("ZentaVik_OpenVpn_", r));

            // Unlocking All then removes the remaining rules as well.
            firewall.UnlockInternetConnection(FirewallHelper.LockType.All);
            Assert.Empty(Rules());
        }
    }
}
