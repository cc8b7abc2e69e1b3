using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;
using Xunit;
using ZalbeLio.Components.Theming;
using ZalbeLio.Helpers;
using ZentaVik.BrowserAnonymizer;

namespace ZentaVik.Tests
{
    [Collection("registry")]
    public class AnonymizerTests
    {
        // the proxy engine's events are static: one Anonymizer serves every test
        static readonly Anonymizer Shared = new Anonymizer();

        /// <summary>
        /// Two rules are checked by name below. !!X-Tracking drops X-Tracking headers before the
        /// origin sees them, and ==secret-banner cuts that text from page bodies. The element rule
        /// example.org##.ad blocks no URL. Counting Header and Content filters proves that each of
        /// these two lines yields exactly one filter.
        /// </summary>
        const string Rules = "! comment\n[Adblock Plus 2.0]\n||ads.example.com^\n@@||ads.example.com/allowed\ntracker\n" +
            "||banners.example.net^$third-party\nexample.org##.ad\n!!X-Tracking\n==secret-banner\n";

        static string Ruleset(int port)
        {
            return "<ruleset name=\"Test\">\n<target host=\"127.0.0.1\" />\n" +
                "<rule from=\"^http://127\\.0\\.0\\.1/old/\" to=\"http://127.0.0.1:" + port + "/new/\" />\n" +
                "<rule from=\"^http://127\\.0\\.0\\.1/legacy/\" to=\"http://127.0.0.1:" + port + "/modern/\" />\n</ruleset>";
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so this clears the shared list before every
        /// test.
        /// </summary>
        public AnonymizerTests()
        {
            Shared.FilterList.Clear();
        }

        [Fact]
        public void RulesFromTextAndXmlBlockOrAllowUrls()
        {
            Shared.LoadFilterRulesFromString(Rules);
            // The ruleset is passed as separate lines through the string-array overload, and it
            // becomes the single SimpleRedirectRule counted below.
            Shared.LoadFilterRulesFromString(Ruleset(80).Split('\n'));
            Assert.True(Shared.IsBlockedUri("http://ads.example.com/banner.gif"));
            // The @@ exception wins over the || block for the /allowed path.
            Assert.False(Shared.IsBlockedUri("http://ads.example.com/allowed/1.gif"));
            // The || anchor matches only the domain ads.example.com and its subdomains, not a host
            // that merely ends in its text.
            Assert.False(Shared.IsBlockedUri("http://notads.example.com/banner.gif"));
            // A bare word such as tracker matches anywhere in the URL.
            Assert.True(Shared.IsBlockedUri("http://www.example.com/tracker.js"));
            // The $third-party option does not keep IsBlockedUri from blocking a URL checked on
            // its own.
            Assert.True(Shared.IsBlockedUri("http://banners.example.net/x"));
            Assert.False(Shared.IsBlockedUri("http://example.org/"));
            Assert.Equal(1, Shared.FilterList.Count(f => f.filterType == BaseFilterRule.FilterType.Header));
            Assert.Equal(1, Shared.FilterList.Count(f => f.filterType == BaseFilterRule.FilterType.Content));
            Assert.Single(Shared.FilterList.OfType<SimpleRedirectRule>());

            Shared.FilterList.Clear();
            // A leading ~ inverts the rule. Every URL without "example" is blocked, and URLs that
            // contain it pass.
            Shared.LoadFilterRulesFromString("~example");
            Assert.True(Shared.IsBlockedUri("http://other.test/"));
            Assert.False(Shared.IsBlockedUri("http://www.example.com/"));

            string redirect;
            // The session URL matches the second rule, so the rewrite swaps only the /legacy/
            // prefix and keeps a.html.
            Assert.True(new SimpleRedirectRule(Ruleset(80)).DoUrlRewrite(new Fiddler.Session("GET", "http://127.0.0.1/legacy/a.html"), out redirect));
            Assert.Equal("http://127.0.0.1:80/modern/a.html", redirect);
        }

        /// <summary>
        /// Writes the raw request to the proxy and reads until the proxy closes the connection. It
        /// returns the whole response with its headers, or an empty string when the proxy closes
        /// without answering.
        /// </summary>
        static string ViaProxy(string request)
        {
            using (var client = new TcpClient("127.0.0.1", 8887))
            {
                var bytes = Encoding.ASCII.GetBytes(request);
                client.GetStream().Write(bytes, 0, bytes.Length);
                using (var reader = new StreamReader(client.GetStream()))
                    return reader.ReadToEnd();
            }
        }

        [Fact]
        public void TheProxyBlocksRewritesRedirectsAndFilters()
        {
            var port = OpenVpnServer.FreeUdpPort();
            var originHeaders = new List<string>();
            var origin = new HttpListener();
            origin.Prefixes.Add("http://127.0.0.1:" + port + "/");
            origin.Start();
            // The origin accepts just one request. Only /page is meant to reach it: the tracker
            // URL and the CONNECT are blocked, and /old/ is answered by the proxy itself.
            origin.BeginGetContext(ar =>
            {
                var context = origin.EndGetContext(ar);
                originHeaders.AddRange(context.Request.Headers.AllKeys.Select(k => k + ": " + context.Request.Headers[k]));
                var body = Encoding.UTF8.GetBytes("<p>hello secret-banner world</p>");
                context.Response.ContentType = "text/html";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);

            var blocked = new List<string>();
            var processed = new List<string>();
            // The handlers lock their lists because the test locks them too when it reads them
            // while the proxy runs.
            Anonymizer.OnUrlBlockedDelegate onBlocked = (s, e) => { lock (blocked) blocked.Add(e.BlockedUrl); };
            Anonymizer.OnUrlBlockedDelegate onProcessed = (s, e) => { lock (processed) processed.Add(e.BlockedUrl); };
            // The events belong to the shared instance, so the finally block removes these
            // handlers again.
            Shared.OnUrlBlocked += onBlocked;
            Shared.OnUrlProcessed += onProcessed;
            Shared.LoadFilterRulesFromString(Rules);
            Shared.LoadFilterRulesFromString(Ruleset(port).Split('\n'));
            // These values replace the User-Agent and Accept-Language the client sent, which the
            // origin's header list confirms.
            Shared.NewUserAgent = "TestAgent/1.0";
            Shared.NewAcceptLanguage = "en-US";
            Shared.StartProtection();
            try
            {
                var url = "http://127.0.0.1:" + port;
                // The blocked page shows the URL HTML-escaped: <b> in the query comes back as
                // &lt;b&gt;.
                Assert.Contains("The URL " + url + "/tracker.js?q=&lt;b&gt; has been blocked", ViaProxy("GET " + url + "/tracker.js?q=<b> HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));

                var page = ViaProxy("GET " + url + "/page HTTP/1.1\r\nHost: 127.0.0.1\r\nUser-Agent: Original\r\nAccept-Language: de\r\nX-Tracking-Id: 7\r\n\r\n");
                // Removing secret-banner leaves the two spaces around it.
                Assert.EndsWith("<p>hello  world</p>", page);
                Assert.Contains("User-Agent: TestAgent/1.0", originHeaders);
                Assert.Contains("Accept-Language: en-US", originHeaders);
                Assert.DoesNotContain(originHeaders, h => h.StartsWith("X-Tracking"));

                // The /old/ rule is answered with a 302 that carries the rewritten Location,
                // without contacting the origin.
                var redirect = ViaProxy("GET " + url + "/old/a.html HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 302", redirect);
                Assert.Contains("Location: " + url + "/new/a.html", redirect);

                // The CONNECT host contains "tracker", so the proxy closes the tunnel without any
                // reply. That makes the second OnUrlBlocked event after tracker.js.
                Assert.Equal("", ViaProxy("CONNECT tracker.example:443 HTTP/1.1\r\nHost: tracker.example:443\r\n\r\n"));
                // The events can arrive after the responses, so the test polls for up to 5
                // seconds.
                OpenVpnServer.WaitFor(() => { lock (blocked) return blocked.Count == 2; }, 5);
                // OnUrlProcessed reports the handled URL through the same BlockedUrl field.
                OpenVpnServer.WaitFor(() => { lock (processed) return processed.Contains(url + "/page"); }, 5);
            }
            finally
            {
                Shared.StopProtection();
                Shared.OnUrlBlocked -= onBlocked;
                Shared.OnUrlProcessed -= onProcessed;
                origin.Close();
            }
        }

        [Fact]
        public void TheProxyOutlivesTunnelsAndWhatItCannotServe()
        {
            var target = new TcpListener(IPAddress.Loopback, 0);
            target.Start();
            // Serves each connection in turn: it reads the request line and headers up to the
            // blank line, then answers 5 bytes of body, or none for HEAD. Stopping the listener
            // makes AcceptTcpClient throw SocketException, which ends the thread.
            new System.Threading.Thread(() =>
            {
                try
                {
                    while (true)
                        using (var connection = target.AcceptTcpClient())
                        {
                            var reader = new StreamReader(connection.GetStream());
                            var head = reader.ReadLine().StartsWith("HEAD");
                            while (reader.ReadLine() != "") { }
                            var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\n" + (head ? "" : "hello"));
                            connection.GetStream().Write(answer, 0, answer.Length);
                        }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            var authority = "127.0.0.1:" + ((IPEndPoint)target.LocalEndpoint).Port;
            // the example, as a process of its own: the test host lets a thread die of an exception that ends the proxy's process
            var example = new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo("mono",
                "AnonymizerExample.exe \"" + Path.Combine(Stubs.Root, "examples", "AnonymizerExample", "filters.txt") + "\"")
                { WorkingDirectory = Theming.AppPath, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true } };
            // The example is started with its own filters.txt, whose rules block ads.example.com
            // as the last request shows.
            example.Start();
            try
            {
                // Reads output until the "Press Enter" prompt, and only then sends requests to the
                // proxy.
                while (!example.StandardOutput.ReadLine().Contains("Press Enter")) { }
                // The GET after the blank line goes through the tunnel to the target, so the
                // response ends with its body.
                Assert.EndsWith("\r\n\r\nhello", ViaProxy("CONNECT " + authority + " HTTP/1.1\r\n\r\nGET / HTTP/1.1\r\n\r\n"));
                // HEAD announces 5 bytes but carries none. The proxy must end the reply after the
                // headers instead of waiting for a body.
                var head = ViaProxy("HEAD http://" + authority + "/ HTTP/1.1\r\nHost: " + authority + "\r\n\r\n");
                Assert.Contains("Content-Length: 5", head);
                Assert.EndsWith("\r\n\r\n", head);
                target.Stop();
                // With the target gone, the tunnel cannot be opened and the proxy answers 502.
                Assert.StartsWith("HTTP/1.1 502", ViaProxy("CONNECT " + authority + " HTTP/1.1\r\n\r\n"));
                // A request with neither an absolute URL nor a Host gets no reply. The blocked
                // request after it shows the proxy still runs.
                Assert.Equal("", ViaProxy("GET / HTTP/1.1\r\n\r\n"));
                Assert.Contains("has been blocked", ViaProxy("GET http://ads.example.com/banner.gif HTTP/1.1\r\nHost: ads.example.com\r\n\r\n"));
                // Enter ends the example, and exit code 0 means it shut down normally after all of
                // the above.
                example.StandardInput.WriteLine();
                Assert.True(example.WaitForExit(10000));
                Assert.Equal(0, example.ExitCode);
            }
            finally
            {
                // Kills the example only if it is still running, for instance after a failed
                // assertion.
                if (!example.HasExited)
                    example.Kill();
                target.Stop();
            }
        }

        [Fact]
        public void TheSystemProxyIsSetWhileProtectedAndRestoredAfter()
        {
            const string settings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            using (var key = Registry.CurrentUser.CreateSubKey(settings))
            {
                // Seeds a disabled corporate proxy, so the restore is checked on both the value
                // and the flag.
                key.SetValue("ProxyServer", "proxy.corp.example:3128");
                key.SetValue("ProxyEnable", 0);
            }
            // Protection points the system proxy at the local proxy and enables it.
            Shared.StartProtection();
            using (var key = Registry.CurrentUser.OpenSubKey(settings))
            {
                Assert.Equal("127.0.0.1:8887", key.GetValue("ProxyServer"));
                Assert.Equal(1, key.GetValue("ProxyEnable"));
            }
            Shared.StopProtection();
            using (var key = Registry.CurrentUser.OpenSubKey(settings))
            {
                Assert.Equal("proxy.corp.example:3128", key.GetValue("ProxyServer"));
                Assert.Equal(0, key.GetValue("ProxyEnable"));
            }

            // the first backup, then what a protection that ended without StopProtection leaves
            Shared.BackupProxySettings();
            // Writes by hand the local proxy values that protection leaves behind.
            using (var key = Registry.CurrentUser.OpenSubKey(settings, true))
            {
                key.SetValue("ProxyServer", "127.0.0.1:8887");
                key.SetValue("ProxyEnable", 1);
            }
            // Restore brings back the first backup, which holds the corporate proxy and not the
            // leftover values.
            Shared.RestoreProxySettings();
            using (var key = Registry.CurrentUser.OpenSubKey(settings))
                Assert.Equal("proxy.corp.example:3128", key.GetValue("ProxyServer"));
        }

        [Fact]
        public void TheRootCertificateIsInstalledSavedAndRemoved()
        {
            Assert.True(Shared.CheckAndInstallSslCert());
            Assert.True(Shared.IsSslCertInstalled());
            var file = Path.GetTempFileName();
            // Writes the root certificate to the file as PEM text.
            Shared.SafeCertificate(file);
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", File.ReadAllText(file));
            Assert.Contains("DO_NOT_TRUST", new X509Certificate2(file).Subject);
            File.Delete(file);
            Shared.RemoveSslCert();
            Assert.False(Shared.IsSslCertInstalled());
        }

        [Fact]
        public void FirefoxProfilesGetTheCertificateAndLoseTheProxy()
        {
            var profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox\Profiles");
            var profile = Path.Combine(profiles, "test.default");
            // Removes any existing profiles, so GetFirefoxProfiles finds only test.default.
            if (Directory.Exists(profiles)) Directory.Delete(profiles, true);
            Directory.CreateDirectory(profile);
            // certutil -N creates an empty certificate database with no password, in which the
            // root certificate is then installed.
            HelperFunctions.ExecuteProcessAndGetResult(Path.Combine(Theming.DataPath, @"Tools\certutil.exe"), "-N --empty-password -d \"" + profile + "\"", false);
            // A manual proxy type of 1 counts as a set proxy. Removing it must keep the other
            // preference.
            File.WriteAllText(Path.Combine(profile, "prefs.js"), "user_pref(\"browser.startup.page\", 1);\nuser_pref(\"network.proxy.type\", 1);\n");

            Assert.Equal(new[] { profile }, Shared.GetFirefoxProfiles());
            Assert.True(Shared.InstallFirefoxCertificate());
            Assert.True(Shared.IsFirefoxCertInstalled());
            Shared.RemoveFirefoxCert();
            Assert.False(Shared.IsFirefoxCertInstalled());

            Assert.True(Shared.IsFirefoxProxySet());
            Shared.RemoveFirefoxProxy();
            Assert.False(Shared.IsFirefoxProxySet());
            Assert.Contains("browser.startup.page", File.ReadAllText(Path.Combine(profile, "prefs.js")));
            Directory.Delete(profiles, true);
        }
    }
}
