/*
 * Static helpers for exception logging, service, DNS and OS checks, temp and data paths, running a
 * process for its output, reading SMTP servers from the registry, random strings, registry ACLs,
 * form sizing, app settings and URL queries. None keeps state between calls; only the registry
 * walk recurses.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using ZalbeLio.Logging;

namespace ZalbeLio.Helpers
{
    /// <summary>
    /// Small Windows helpers shared by the GUI, the service and the libraries.
    /// </summary>
    public static class HelperFunctions
    {
        private const string RandomChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public static void LogException(Exception aException, string aLogText, bool aShowMessage)
        {
            // The entry is logged before the box is shown; the box uses the exception message as
            // its text and aLogText as its caption.
            Log.LogException(LogLevel.Error, aLogText, aException);
            if (aShowMessage)
                MessageBox.Show(aException.Message, aLogText, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static bool IsServiceInstalled(string aServiceName)
        {
            return System.ServiceProcess.ServiceController.GetServices()
                .Any(s => s.ServiceName.Equals(aServiceName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// An IP stays itself; a host name gives all its addresses (only IPv4 ones when asked).
        /// </summary>
        public static IPAddress[] ResolveIp(string aHostOrIp, bool aOnlyIpV4)
        {
            IPAddress lAddress;
            // A literal address is returned without a DNS lookup and without the IPv4 filter, so
            // "::1" comes back even when aOnlyIpV4 is true.
            if (IPAddress.TryParse(aHostOrIp, out lAddress))
                return new[] { lAddress };
            try
            {
                return Dns.GetHostAddresses(aHostOrIp)
                    .Where(a => !aOnlyIpV4 || a.AddressFamily == AddressFamily.InterNetwork).ToArray();
            }
            catch (SocketException ex)
            {
                Debug.WriteLine("COULD NOT RESOLVE " + aHostOrIp + " " + ex.Message);
                return new IPAddress[0];
            }
        }

        public static bool IsWinVistaOrGreater()
        {
            // Version 6.0 is Vista, so any later Windows also gives true.
            return Environment.OSVersion.Version.Major >= 6;
        }

        public static string GetTempFile(string aExtension, bool aCreate)
        {
            // Format N gives 32 hex digits without hyphens; aExtension is appended as is, so it
            // needs its own dot, e.g. ".tmp".
            var lFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + aExtension);
            if (aCreate)
                File.WriteAllBytes(lFile, new byte[0]);
            return lFile;
        }

        /// <summary>
        /// Runs a program, waits for it and returns what it wrote to stdout and stderr.
        /// </summary>
        public static string ExecuteProcessAndGetResult(string aFileName, string aArguments, bool aShowWindow)
        {
            var lInfo = new ProcessStartInfo(aFileName, aArguments)
            {
                UseShellExecute = false,
                CreateNoWindow = !aShowWindow,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var lProcess = Process.Start(lInfo))
            {
                // Stderr is drained asynchronously while stdout is read on this thread, so a child
                // filling either pipe cannot stall both sides; the result is stdout followed
                // directly by stderr, with no separator.
                var lError = lProcess.StandardError.ReadToEndAsync();
                var lOutput = lProcess.StandardOutput.ReadToEnd();
                // WaitForExit comes after the reads, because the streams only end when the child
                // closes them.
                lProcess.WaitForExit();
                return lOutput + lError.Result;
            }
        }

        public static string GetUserDataAppPath(string aProductName, bool aCreate)
        {
            var lPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), aProductName);
            if (aCreate && !Directory.Exists(lPath))
                Directory.CreateDirectory(lPath);
            return lPath;
        }

        /// <summary>
        /// The user's UI language when it is available, else the first available one.
        /// </summary>
        public static string GetDefaultLanguage(string[] aAvailableLanguages)
        {
            var lLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Compares the two-letter code, e.g. "de", ignoring case; with an empty array the
            // result is null.
            return aAvailableLanguages.Contains(lLanguage, StringComparer.InvariantCultureIgnoreCase)
                ? lLanguage
                : aAvailableLanguages.FirstOrDefault();
        }

        /// <summary>
        /// The SMTP servers of the mail accounts set up on this machine (Outlook Express / Windows
        /// Mail accounts and Outlook profiles), so that mail still works while the internet is locked.
        /// </summary>
        public static List<string> GetSystemSmtpServers()
        {
            var lServers = new List<string>();
            CollectSmtpServers(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Account Manager\Accounts"), lServers);
            CollectSmtpServers(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles"), lServers);
            // Each subkey name under Office is tried for an Outlook\Profiles key; names without
            // one open to null and are skipped.
            var lOffice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office");
            if (lOffice != null)
                using (lOffice)
                    foreach (var lVersion in lOffice.GetSubKeyNames())
                        CollectSmtpServers(lOffice.OpenSubKey(lVersion + @"\Outlook\Profiles"), lServers);
            return lServers;
        }

        /// <summary>
        /// Walks the key and all its subkeys depth first, adding every non-empty "SMTP Server"
        /// value; it takes ownership of aKey and disposes it, so callers pass freshly opened keys.
        /// Duplicates found under several profiles are all kept.
        /// </summary>
        private static void CollectSmtpServers(RegistryKey aKey, List<string> aServers)
        {
            if (aKey == null)
                return;
            using (aKey)
            {
                var lValue = aKey.GetValue("SMTP Server");
                var lBytes = lValue as byte[];
                // Binary values hold UTF-16 text padded with NUL characters, which are cut off
                // before use.
                if (lBytes != null)
                    lValue = Encoding.Unicode.GetString(lBytes).TrimEnd('\0');
                if (lValue is string && !string.IsNullOrEmpty((string)lValue))
                    aServers.Add((string)lValue);
                foreach (var lSubKey in aKey.GetSubKeyNames())
                    CollectSmtpServers(aKey.OpenSubKey(lSubKey), aServers);
            }
        }

        public static string RandomString(int aLength)
        {
            var lBytes = new byte[aLength];
            using (var lRandom = new RNGCryptoServiceProvider())
                lRandom.GetBytes(lBytes);
            // Example: byte 200 gives index 200 % 62 = 14, the character 'O'. A length of 0 yields
            // an empty string.
            return new string(lBytes.Select(b => RandomChars[b % RandomChars.Length]).ToArray());
        }

        public static void SetRegistryKeyAccess(RegistryKey aKey, SecurityIdentifier aIdentity, RegistryRights aRights)
        {
            var lSecurity = aKey.GetAccessControl();
            // ContainerInherit and ObjectInherit let the rule pass down to subkeys; nothing
            // changes on the key until SetAccessControl writes the security back.
            lSecurity.AddAccessRule(new RegistryAccessRule(aIdentity, aRights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            aKey.SetAccessControl(lSecurity);
        }

        /// <summary>
        /// Keeps the form at its current size.
        /// </summary>
        public static void LockFormSizing(Form aForm)
        {
            aForm.MinimumSize = aForm.Size;
            aForm.MaximumSize = aForm.Size;
        }

        public static string GetAppSettingsValue(string aKey)
        {
            return ConfigurationManager.AppSettings[aKey];
        }

        /// <summary>
        /// Adds "name=value" to the URL's query, in front of a fragment.
        /// </summary>
        public static string AddParameterToURL(string aUrl, string aParameter)
        {
            var lFragment = string.Empty;
            var lHash = aUrl.IndexOf('#');
            if (lHash >= 0)
            {
                lFragment = aUrl.Substring(lHash);
                aUrl = aUrl.Substring(0, lHash);
            }
            return aUrl + (aUrl.Contains("?") ? "&" : "?") + aParameter + lFragment;
        }
    }
}
