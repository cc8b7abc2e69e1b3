/*
 * Prints a set of constants and the shared settings object's values. Only when a command-line
 * argument is given does it set the TAP MTU from that argument and save. It prints whether unsaved
 * changes are reported both before and after SaveSettings.
 */
using System;
using ZentaVik.General;

namespace GeneralExample
{
    /// <summary>
    /// Prints the settings and constants a GUI reads, then stores the MTU given on the command line.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var settings = SettingsHolder.Settings;
            Console.WriteLine("Product:        {0} ({1})", Constants.ProductName, Constants.ProductNameLong);
            Console.WriteLine("API:            {0}", Constants.ApiurlBase);
            Console.WriteLine("OpenVPN folder: {0}", Constants.OpenVpnBinPath);
            Console.WriteLine("User data:      {0}", Constants.UserDataPath);
            Console.WriteLine("Affiliate:      '{0}'", Constants.AffiliateId);
            Console.WriteLine("Language:       {0}", settings.Language);
            Console.WriteLine("Secure connect: {0} ({1})", settings.SecureConnect, settings.SecureConnectMode);
            Console.WriteLine("Exceptions:     {0}", string.Join(", ", settings.ExceptionList));
            Console.WriteLine("TAP MTU:        {0}", settings.TapMtu);

            // With no argument nothing is changed or written. Only args[0] is read; any further
            // arguments are ignored.
            if (args.Length > 0)
            {
                // "1400" gives 1400. Text that is not a number throws FormatException, and a
                // number beyond int range throws OverflowException, both before anything is saved.
                settings.TapMtu = int.Parse(args[0]);
                Console.WriteLine("Unsaved changes: {0}", settings.HasChanges());
                settings.SaveSettings();
                Console.WriteLine("Saved TAP MTU {0}; unsaved changes: {1}", settings.TapMtu, settings.HasChanges());
            }
        }
    }
}
