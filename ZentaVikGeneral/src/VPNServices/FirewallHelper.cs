namespace ZentaVik.VPNServices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    /// <summary>
    /// Locks and unlocks the internet connection through the Windows Firewall (netsh advfirewall).
    /// Every rule it makes is named with RulePrefix; the rules of the VPN connection itself (its TAP
    /// interfaces and the port blocks) also carry VpnRulePrefix.
    /// </summary>
    public class FirewallHelper
    {
        public enum LockType
        {
            All,
            AllExceptOpenVpn
        }

        public const string RulePrefix = "ZentaVik_";
        public const string VpnRulePrefix = RulePrefix + "OpenVpn_";

        /// <summary>
        /// Blocks all outbound traffic but to the given addresses.
        /// </summary>
        public bool LockInternetConnectionIpV4(string[] allowedAddresses)
        {
            foreach (var address in allowedAddresses)
                AddExceptionV4(address);

            return NetSh("set allprofiles firewallpolicy blockinbound,blockoutbound");
        }

        public bool AddExceptionV4(string address)
        {
            return AddRule(RulePrefix + "Allow_" + address, "dir=out action=allow remoteip=" + address);
        }

        public bool LockInternetConnectionIpV6()
        {
            return AddRule(RulePrefix + "BlockIpV6", "dir=out action=block remoteip=::/0");
        }

        /// <summary>
        /// Allows the traffic of the given interfaces (by their addresses) while the connection is locked.
        /// </summary>
        public void UnlockInterface(IEnumerable<int> interfaceIndexes)
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.Supports(NetworkInterfaceComponent.IPv4)))
            {
                var properties = networkInterface.GetIPProperties();
                var index = properties.GetIPv4Properties().Index;
                if (!interfaceIndexes.Contains(index))
                    continue;

                var addresses = properties.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).ToArray();
                if (addresses.Length > 0)
                    AddRule(VpnRulePrefix + "Interface_" + index, "dir=out action=allow localip=" + String.Join(",", addresses));
            }
        }

        public void LockPort(int port)
        {
            AddRule(VpnRulePrefix + "Port_" + port + "_TCP", "dir=out action=block protocol=TCP remoteport=" + port);
            AddRule(VpnRulePrefix + "Port_" + port + "_UDP", "dir=out action=block protocol=UDP remoteport=" + port);
        }

        /// <summary>
        /// Removes the rules this helper made (All: every one; AllExceptOpenVpn: all but those of the
        /// VPN connection) and allows outbound traffic again.
        /// </summary>
        public bool UnlockInternetConnection(LockType lockType)
        {
            foreach (var rule in GetRuleNames())
                if (lockType == LockType.All || !rule.StartsWith(VpnRulePrefix, StringComparison.OrdinalIgnoreCase))
                    NetSh(String.Format("firewall delete rule name=\"{0}\"", rule));

            return NetSh("set allprofiles firewallpolicy blockinbound,allowoutbound");
        }

        private static IEnumerable<string> GetRuleNames()
        {
            string output;
            Helpers.Run("netsh", "advfirewall firewall show rule name=all", out output);
            return output.Split('\n')
                .Where(l => l.StartsWith("Rule Name:", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Substring("Rule Name:".Length).Trim())
                .Where(n => n.StartsWith(RulePrefix, StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .ToList();
        }

        private static bool AddRule(string name, string rule)
        {
            NetSh(String.Format("firewall delete rule name=\"{0}\"", name));
            return NetSh(String.Format("firewall add rule name=\"{0}\" {1}", name, rule));
        }

        private static bool NetSh(string command)
        {
            return Helpers.Run("netsh", "advfirewall " + command);
        }
    }
}
