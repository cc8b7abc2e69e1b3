using System;
using ZentaVik.BrowserAnonymizer;

namespace AnonymizerExample
{
    /// <summary>
    /// Loads the filter file given on the command line, protects through the proxy on
    /// 127.0.0.1:8887 until Enter is pressed, and tells which URLs it blocked.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var anonymizer = new Anonymizer();
            anonymizer.LoadFilterRulesFromFile(args[0]);
            anonymizer.OnUrlBlocked += (sender, e) => Console.WriteLine("blocked: " + e.BlockedUrl);
            anonymizer.OnUrlProcessed += (sender, e) => Console.WriteLine("passed:  " + e.BlockedUrl);
            anonymizer.StartProtection();
            Console.WriteLine("{0} rules; proxy on 127.0.0.1:8887. Press Enter to stop.", anonymizer.FilterList.Count);
            Console.ReadLine();
            anonymizer.StopProtection();
        }
    }
}
