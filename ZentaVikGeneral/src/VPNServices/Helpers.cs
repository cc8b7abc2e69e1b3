namespace ZentaVik.VPNServices
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Text.RegularExpressions;

    using Microsoft.Win32;

    /// <summary>
    /// The service's Windows helpers: DNS through netsh and ipconfig, and the TAP-Windows V9
    /// adapters through their driver's registry entries and netsh.
    /// </summary>
    public static class Helpers
    {
        private const string NetworkClass = "{4D36E972-E325-11CE-BFC1-08002BE10318}";
        private const string NetworkClassKey = @"SYSTEM\CurrentControlSet\Control\Class\" + NetworkClass;
        private const string NetworkConnectionsKey = @"SYSTEM\CurrentControlSet\Control\Network\" + NetworkClass;
        public const string TapV9ComponentId = "tap0901";

        // The address the "always connected" TAP adapter holds while no VPN is up, so that Windows
        // does not wait for a DHCP answer on it.
        private const string TapStaticIp = "169.254.254.254";
        private const string TapStaticMask = "255.255.0.0";

        public static void FlushDns()
        {
            Run("ipconfig", "/flushdns");
        }

        public static void ResetTcpIpStack()
        {
            Run("netsh", "int ip reset");
            Run("netsh", "winsock reset");
        }

        /// <summary>
        /// The connection names of this machine's network adapters, loopback left out.
        /// </summary>
        public static string[] GetAllNetworkAdapters()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.Name)
                .ToArray();
        }

        /// <summary>
        /// The adapter's statically set DNS servers, comma separated; empty when they come from DHCP.
        /// </summary>
        public static string GetNsForAdapter(string adapterName)
        {
            string output;
            if (!Run("netsh", String.Format("interface ip show dnsservers name=\"{0}\"", adapterName), out output))
                return String.Empty;

            var servers = new List<string>();
            var isStatic = false;
            foreach (var line in output.Split('\n'))
            {
                var text = line.Trim();
                if (text.Contains(":"))
                {
                    isStatic = text.StartsWith("Statically Configured DNS Servers", StringComparison.OrdinalIgnoreCase);
                    text = text.Substring(text.IndexOf(':') + 1).Trim();
                }

                if (isStatic && Regex.IsMatch(text, @"^[0-9a-fA-F\.:]+$"))
                    servers.Add(text);
            }

            return String.Join(",", servers);
        }

        /// <summary>
        /// Sets the adapter's DNS servers: DHCP when nameServer1 is empty; nameServer1 may hold
        /// several comma separated servers, as GetNsForAdapter gives them.
        /// </summary>
        public static bool ChangeNsAndNotify(string adapterName, string nameServer1, string nameServer2)
        {
            if (String.IsNullOrEmpty(nameServer1))
                return Run("netsh", String.Format("interface ip set dnsservers name=\"{0}\" source=dhcp", adapterName));

            var servers = (nameServer1 + "," + nameServer2).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var result = Run("netsh", String.Format("interface ip set dnsservers name=\"{0}\" source=static address={1} register=primary validate=no", adapterName, servers[0]));
            for (var i = 1; i < servers.Length && result; i++)
                result = Run("netsh", String.Format("interface ip add dnsservers name=\"{0}\" address={1} index={2} validate=no", adapterName, servers[i], i + 1));

            return result;
        }

        public static MediaStatus GetTapV9MediaStatus()
        {
            foreach (var adapter in GetTapAdapterKeys(TapV9ComponentId))
                using (var key = Registry.LocalMachine.OpenSubKey(adapter))
                    if (key != null && key.GetValue("MediaStatus", "0").ToString() == "1")
                        return MediaStatus.Connected;

            return MediaStatus.Disconnected;
        }

        public static void SetAllTapV9MediaStatus(MediaStatus status, bool restartAdapter)
        {
            foreach (var adapter in GetTapAdapterKeys(TapV9ComponentId))
            {
                using (var key = Registry.LocalMachine.OpenSubKey(adapter, true))
                    key.SetValue("MediaStatus", status == MediaStatus.Connected ? "1" : "0");

                if (restartAdapter)
                {
                    var name = GetConnectionName(adapter);
                    Run("netsh", String.Format("interface set interface name=\"{0}\" admin=disabled", name));
                    Run("netsh", String.Format("interface set interface name=\"{0}\" admin=enabled", name));
                }
            }
        }

        public static void SetAllTapV9Mtu(int mtu)
        {
            foreach (var adapter in GetTapAdapterKeys(TapV9ComponentId))
                using (var key = Registry.LocalMachine.OpenSubKey(adapter, true))
                    key.SetValue("MTU", mtu.ToString());
        }

        public static void SetAllTapStaticIp()
        {
            foreach (var adapter in GetTapAdapterKeys(TapV9ComponentId))
                Run("netsh", String.Format("interface ip set address name=\"{0}\" source=static addr={1} mask={2}", GetConnectionName(adapter), TapStaticIp, TapStaticMask));
        }

        public static void SetAllTapDynamicIp()
        {
            foreach (var adapter in GetTapAdapterKeys(TapV9ComponentId))
                Run("netsh", String.Format("interface ip set address name=\"{0}\" source=dhcp", GetConnectionName(adapter)));
        }

        /// <summary>
        /// The IPv4 interface indexes of the TAP-Windows V9 adapters.
        /// </summary>
        public static int[] GetTapV9InterfaceIndexes()
        {
            var ids = GetTapAdapterKeys(TapV9ComponentId).Select(GetInstanceId).ToList();
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => ids.Contains(n.Id, StringComparer.OrdinalIgnoreCase) && n.Supports(NetworkInterfaceComponent.IPv4))
                .Select(n => n.GetIPProperties().GetIPv4Properties().Index)
                .ToArray();
        }

        /// <summary>
        /// Binds IPv4 to the adapters of the given component id, and IPv6 unless it is to be disabled.
        /// </summary>
        public static void CorrectProtocollsForAdapter(bool disableIpV6, string componentId)
        {
            foreach (var adapter in GetTapAdapterKeys(componentId))
            {
                var device = @"\Device\" + GetInstanceId(adapter);
                SetBinding(@"SYSTEM\CurrentControlSet\Services\Tcpip\Linkage", device, true);
                SetBinding(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Linkage", device, !disableIpV6);
            }
        }

        private static void SetBinding(string linkageKey, string device, bool bound)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(linkageKey))
            {
                var bindings = ((string[])key.GetValue("Bind", new string[0])).Where(b => !b.Equals(device, StringComparison.OrdinalIgnoreCase)).ToList();
                if (bound)
                    bindings.Add(device);
                key.SetValue("Bind", bindings.ToArray(), RegistryValueKind.MultiString);
            }
        }

        private static IEnumerable<string> GetTapAdapterKeys(string componentId)
        {
            using (var classKey = Registry.LocalMachine.OpenSubKey(NetworkClassKey))
            {
                if (classKey == null)
                    return new string[0];

                var result = new List<string>();
                foreach (var subKeyName in classKey.GetSubKeyNames())
                {
                    try
                    {
                        using (var adapterKey = classKey.OpenSubKey(subKeyName))
                            if (adapterKey != null && componentId.Equals(adapterKey.GetValue("ComponentId", "").ToString(), StringComparison.OrdinalIgnoreCase))
                                result.Add(NetworkClassKey + @"\" + subKeyName);
                    }
                    catch (System.Security.SecurityException)
                    {
                        // the "Properties" subkey cannot be opened, it is no adapter
                    }
                }

                return result;
            }
        }

        private static string GetInstanceId(string adapterKey)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(adapterKey))
                return key.GetValue("NetCfgInstanceId", "").ToString();
        }

        private static string GetConnectionName(string adapterKey)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(NetworkConnectionsKey + @"\" + GetInstanceId(adapterKey) + @"\Connection"))
                return key == null ? String.Empty : key.GetValue("Name", "").ToString();
        }

        internal static bool Run(string program, string arguments)
        {
            string output;
            return Run(program, arguments, out output);
        }

        /// <summary>
        /// Runs a Windows tool (netsh, ipconfig) hidden; true when it exits with 0.
        /// </summary>
        internal static bool Run(string program, string arguments, out string output)
        {
            output = String.Empty;
            try
            {
                var info = new ProcessStartInfo(program, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(info))
                {
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Debug.WriteLine(String.Format("{0} {1}: {2}", program, arguments, process.ExitCode));
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(String.Format("COULD NOT RUN {0} {1}: {2}", program, arguments, ex.Message));
                return false;
            }
        }
    }
}
