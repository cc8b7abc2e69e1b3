// STAND-IN for the TAP-Windows V9 network adapter, a device that does not exist here. It writes the
// registry entries that its driver's setup leaves in Windows (into Mono's registry): the
// network-class entry with ComponentId tap0901, MTU and MediaStatus, and the connection name under
// the Network key. Its NetCfgInstanceId names an interface this machine has (default: lo), since
// under Mono NetworkInterface.Id is the interface name.
//   mono TapAdapterStub.exe [interface]   writes the adapter
//   mono TapAdapterStub.exe --remove      removes it
using System;
using Microsoft.Win32;

internal static class TapAdapterStub
{
    private const string NetworkClass = "{4D36E972-E325-11CE-BFC1-08002BE10318}";
    private const string AdapterKey = @"SYSTEM\CurrentControlSet\Control\Class\" + NetworkClass + @"\0042";
    private const string ConnectionsKey = @"SYSTEM\CurrentControlSet\Control\Network\" + NetworkClass;

    private static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--remove")
        {
            Registry.LocalMachine.DeleteSubKeyTree(AdapterKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(ConnectionsKey, false);
            return;
        }

        var instanceId = args.Length > 0 ? args[0] : "lo";
        using (var adapter = Registry.LocalMachine.CreateSubKey(AdapterKey))
        {
            adapter.SetValue("ComponentId", "tap0901");
            adapter.SetValue("DriverDesc", "TAP-Windows Adapter V9");
            adapter.SetValue("DriverVersion", "9.9.2.0");
            adapter.SetValue("NetCfgInstanceId", instanceId);
            adapter.SetValue("MTU", "1500");
            adapter.SetValue("MediaStatus", "0");
        }

        using (var connection = Registry.LocalMachine.CreateSubKey(ConnectionsKey + @"\" + instanceId + @"\Connection"))
            connection.SetValue("Name", "ZentaVik TAP");

        Console.WriteLine("TAP-Windows V9 adapter 'ZentaVik TAP' on interface {0} written to the registry", instanceId);
    }
}
