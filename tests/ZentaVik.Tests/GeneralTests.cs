/*
 * Tests the settings holder, the Constants read from the registry, and TrafficEntry. The settings
 * test covers defaults, migration of a legacy key, saving, export and import. FreshSettings drops
 * the cached SettingsHolder instance by reflection, so the next access loads anew from the
 * registry. ServiceTests also uses it for a clean start.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;
using ZalbeLio.Components.Theming;
using ZalbeLio.Helpers;
using ZalbeLio.Settings;
using ZentaVik.Communication;
using ZentaVik.General;

namespace ZentaVik.Tests
{
    [Collection("registry")]
    public class GeneralTests
    {
        /// <summary>
        /// Resets the private static cache and turns auto loading back on, so
        /// SettingsHolder.Settings builds and loads a new instance.
        /// </summary>
        internal static SettingsHolder FreshSettings()
        {
            RegistrySettingsStorage.PreventAutoLoading = false;
            typeof(SettingsHolder).GetField("_mSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return SettingsHolder.Settings;
        }

        [Fact]
        public void SettingsResetSeedMigrateSaveAndExport()
        {
            // Starts with no stored settings, so defaults and seeded values apply.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\ZentaVik", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ZentaVik", false);
            // The two SMTP servers differ only by case and surrounding spaces. The exception list
            // receives one trimmed, lower-case entry.
            using (var accounts = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Account Manager\Accounts"))
            {
                accounts.CreateSubKey("00000001").SetValue("SMTP Server", " SMTP.Mail.Example ");
                accounts.CreateSubKey("00000002").SetValue("SMTP Server", "smtp.mail.example");
            }
            // A legacy CertID under the current user is taken over as ENC_CertID. After saving it
            // is gone there and ENC_CertID appears under the local machine.
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ZentaVik"))
                key.SetValue("CertID", "old-cert-id");

            var settings = FreshSettings();
            Assert.Equal(new[] { "smtp.mail.example" }, settings.ExceptionList);
            Assert.Equal(1500, settings.TapMtu);
            Assert.Equal(HelperFunctions.IsWinVistaOrGreater(), settings.SecureConnect);
            Assert.Equal(SecureConnectMode.Strict, settings.SecureConnectMode);
            Assert.Equal(ConnectionLostOperation.FlushDns, settings.ConnectionLostHandling);
            Assert.Equal("old-cert-id", settings.ENC_CertID);

            settings.ENC_AuthToken = "token";
            settings.ExceptionList.Add("mail.other.example");
            // TapReinstalled is not written on save.
            settings.TapReinstalled = true;
            settings.SaveSettings();
            Assert.False(settings.HasChanges());
            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ZentaVik"))
            {
                Assert.Null(key.GetValue("CertID"));
                Assert.Null(key.GetValue("TapReinstalled"));
                // The token is not stored as plain text, yet a fresh load reads it back as
                // "token".
                Assert.NotEqual("token", key.GetValue("ENC_AuthToken"));
            }
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZentaVik"))
                Assert.NotNull(key.GetValue("ENC_CertID"));

            var file = Path.GetTempFileName();
            // The change after saving makes HasChanges true. The export writes 1400, while the
            // registry keeps 1500, as the fresh load below shows.
            settings.TapMtu = 1400;
            Assert.True(settings.HasChanges());
            settings.ExportSettings(file);

            var loaded = FreshSettings();
            Assert.Equal("token", loaded.ENC_AuthToken);
            Assert.Equal("old-cert-id", loaded.ENC_CertID);
            Assert.Equal(new[] { "smtp.mail.example", "mail.other.example" }, loaded.ExceptionList);
            Assert.Equal(1500, loaded.TapMtu);
            loaded.ENC_AuthToken = "other";
            // Import takes TapMtu from the file but leaves the auth token changed after the export
            // as it is.
            Assert.True(loaded.ImportSettings(file));
            Assert.Equal(1400, loaded.TapMtu);
            Assert.Equal("other", loaded.ENC_AuthToken);
            File.Delete(file);

            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\ZentaVik", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ZentaVik", false);
            // With no stored certificate id, a 40-character id is generated. The same value comes
            // back through Settings afterwards.
            var generated = FreshSettings().ENC_CertID;
            Assert.Equal(40, generated.Length);
            Assert.Equal(generated, SettingsHolder.Settings.ENC_CertID);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Internet Account Manager", false);
        }

        /// <summary>
        /// Runs inside the new AppDomain. That domain has its own copy of Constants' static state,
        /// so the values reflect the registry as set just before. SetData hands them back to the
        /// caller.
        /// </summary>
        static void ReadConstants()
        {
            var domain = AppDomain.CurrentDomain;
            domain.SetData("ApiurlBase", Constants.ApiurlBase);
            domain.SetData("WebUrlBase", Constants.WebUrlBase);
            domain.SetData("AffiliateId", Constants.AffiliateId);
            domain.SetData("ProductName", Constants.ProductName);
        }

        static AppDomain ConstantsIn(string loginServer)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ZentaVik"))
                key.SetValue("LoginServer", loginServer);
            // Reuses the current setup information, so the new domain loads the same assemblies.
            var domain = AppDomain.CreateDomain("constants", null, AppDomain.CurrentDomain.SetupInformation);
            domain.DoCallBack(ReadConstants);
            return domain;
        }

        [Fact]
        public void ConstantsFollowTheLoginServerAndTheRegistry()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ZentaVik", false);
            // An empty login server falls back to DefaultLoginServer. With no local machine key,
            // the affiliate id is empty.
            var domain = ConstantsIn("");
            Assert.Equal("https://" + Constants.DefaultLoginServer + "/", domain.GetData("ApiurlBase"));
            Assert.Equal("", domain.GetData("AffiliateId"));
            Assert.Equal("ZentaVik", domain.GetData("ProductName"));
            AppDomain.Unload(domain);

            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZentaVik"))
                key.SetValue("AffiliateID", "partner-7");
            // The login server host is used in the web URL, and the affiliate id is read from
            // AffiliateID under the local machine key.
            domain = ConstantsIn("login.test.example");
            Assert.Equal("https://login.test.example/cg/gui/", domain.GetData("WebUrlBase"));
            Assert.Equal("partner-7", domain.GetData("AffiliateId"));
            AppDomain.Unload(domain);

            Assert.Equal(Path.Combine(Theming.DataPath, "OpenVPN"), Constants.OpenVpnBinPath);
            Assert.True(Directory.Exists(Constants.UserDataPath));
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\ZentaVik", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ZentaVik", false);
        }

        [Fact]
        public void TrafficEntryCopiesTheNotifiedTotals()
        {
            // 5000000000 is above the 32-bit maximum of 4294967295, so the check shows the totals
            // are kept as 64-bit values.
            var entry = new TrafficEntry(new TrafficChangeParams { BytesReceived = 5000000000, BytesSend = 7 });
            Assert.Equal(5000000000UL, entry.BytesReceived);
            Assert.Equal(7UL, entry.BytesSend);
        }
    }
}
