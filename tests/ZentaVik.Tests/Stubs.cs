/*
 * Each test calls Use to point the netsh and ipconfig commands at a stub folder, empty a shared
 * temp log and register the TAP adapter stub by running it under mono. Calls then reads back every
 * command the stubs logged.
 */
using System;
using System.IO;
using System.Linq;
using ZalbeLio.Components.Theming;
using ZalbeLio.Helpers;

namespace ZentaVik.Tests
{
    /// <summary>
    /// Puts the netsh/ipconfig stand-in on PATH with a log of the test's own, and the TAP stand-in
    /// in the registry.
    /// </summary>
    static class Stubs
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(Theming.AppPath, ".."));
        public static readonly string Log = Path.Combine(Path.GetTempPath(), "zentavik-netsh-test.log");

        public static void Use()
        {
            var netsh = Path.Combine(Root, "stubs", "netsh");
            // Use runs once per test, so this check keeps the stub folder from being prepended to
            // PATH again on each call.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(netsh))
                Environment.SetEnvironmentVariable("PATH", netsh + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("NETSH_STUB_LOG", Log);
            // Emptying the log means Calls only returns commands issued since this test started.
            File.WriteAllText(Log, "");
            HelperFunctions.ExecuteProcessAndGetResult("mono", Path.Combine(Theming.AppPath, "TapAdapterStub.exe"), false);
        }

        public static string[] Calls()
        {
            // The stub separates arguments with tabs, and they become spaces so the asserts can
            // compare whole command lines.
            return File.ReadAllLines(Log).Select(l => l.Replace('\t', ' ')).ToArray();
        }
    }
}
