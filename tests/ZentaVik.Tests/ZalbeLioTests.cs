/*
 * Tests the ZalbeLio components: registry-backed settings, theme images and button states, the
 * hover menu, the borderless form, the Gecko browser wrapper with JSON call dispatch, the simple
 * web server and exception logging. Most tests first build their fixtures on disk, such as theme
 * files, a placeholder xul.dll or the log folder, and then drive the component and inspect its
 * result. Some tests reach protected or private members through subclasses or reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZalbeLio.Components;
using ZalbeLio.Components.BorderLessForm;
using ZalbeLio.Components.HoverMenu;
using ZalbeLio.Components.JsonExecutor;
using ZalbeLio.Components.MCWebBrowser;
using ZalbeLio.Components.MCWebServer;
using ZalbeLio.Components.Theming;
using ZalbeLio.Helpers;
using ZalbeLio.Settings;

namespace ZentaVik.Tests
{
    /// <summary>
    /// Each property tests one storage rule checked below: the ENC_ prefix keeps plain text out of
    /// the registry, Global writes to HKLM, Large must hold 3000 characters, NonStoreable is never
    /// written, NonExportable stays out of exports, and a list and a Point must round-trip.
    /// </summary>
    public class StoreSettings : RegistrySettingsStorage
    {
        /// <summary>
        /// The name passed in becomes the subkey SOFTWARE\ZentaVikTestStore under both HKCU and
        /// HKLM.
        /// </summary>
        public StoreSettings() : base("ZentaVikTestStore") { }
        public string Name { get; set; }
        public string ENC_Secret { get; set; }
        [Global] public int Machine { get; set; }
        [Large] public string Big { get; set; }
        [NonStoreable] public string Transient { get; set; }
        [NonExportable] public string Local { get; set; }
        public List<string> Items { get; set; }
        public Point Position { get; set; }
    }

    [Collection("registry")]
    public class SettingsStoreTests
    {
        [Fact]
        public void SavesLoadsExportsAndImportsThroughTheRegistry()
        {
            // Auto-loading is switched on so that constructing StoreSettings reads back what was
            // saved.
            RegistrySettingsStorage.PreventAutoLoading = false;
            // false lets the delete pass when the key does not exist, so every run starts from an
            // empty store.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\ZentaVikTestStore", false);
            var s = new StoreSettings { Name = "n", ENC_Secret = "secret", Machine = 7, Big = new string('x', 3000),
                Transient = "t", Local = "l", Items = new List<string> { "a", "b" }, Position = new Point(3, 4) };
            s.SaveSettings();
            Assert.False(s.HasChanges());

            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ZentaVikTestStore"))
            {
                Assert.NotEqual("secret", key.GetValue("ENC_Secret"));
                Assert.Null(key.GetValue("Transient"));
                // The Global property must not appear under HKCU. It is stored only under HKLM, as
                // the string "7".
                Assert.Null(key.GetValue("Machine"));
            }
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZentaVikTestStore"))
                Assert.Equal("7", key.GetValue("Machine"));

            // Construction alone must restore the saved values, with the secret decrypted and the
            // list and Point rebuilt.
            var loaded = new StoreSettings();
            Assert.Equal("secret", loaded.ENC_Secret);
            Assert.Equal(7, loaded.Machine);
            Assert.Equal(3000, loaded.Big.Length);
            Assert.Null(loaded.Transient);
            Assert.Equal(new[] { "a", "b" }, loaded.Items);
            Assert.Equal(new Point(3, 4), loaded.Position);
            Assert.False(loaded.HasChanges());
            // Any property set after loading has to mark the settings as changed.
            loaded.Name = "changed";
            Assert.True(loaded.HasChanges());

            var file = Path.GetTempFileName();
            // Local is set only in memory and must not reach the export file. The import below
            // therefore shows "l", which the new instance loaded from the registry, while Name
            // "changed" comes from the file.
            loaded.Local = "exported";
            loaded.ExportSettings(file);
            Assert.DoesNotContain("exported", File.ReadAllText(file));
            var imported = new StoreSettings();
            Assert.True(imported.ImportSettings(file));
            Assert.Equal("changed", imported.Name);
            Assert.Equal("l", imported.Local);
            Assert.Equal(new[] { "a", "b" }, imported.Items);
            File.Delete(file);
        }
    }

    public class ControlTests
    {
        /// <summary>
        /// Exposes the protected mouse handlers so the button's state changes can be driven without
        /// showing a window.
        /// </summary>
        class TestButton : ImageButton
        {
            public void Enter() { OnMouseEnter(EventArgs.Empty); }
            public void Down() { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)); }
        }

        [Fact]
        public void ThemeGraphicsLoadIntoAnImageButtonThatShowsItsState()
        {
            var folder = Path.Combine(Theming.ThemePath, "TestTheme");
            Directory.CreateDirectory(folder);
            // Normal, hover and down images are written, but no disabled one, so DisabledImage
            // must stay null.
            foreach (var name in new[] { "Ok.png", "Ok_hoover.png", "Ok_down.png" })
                using (var bmp = new Bitmap(4, 4)) bmp.Save(Path.Combine(folder, name), ImageFormat.Png);
            using (var stream = File.Create(Path.Combine(folder, "App.ico"))) SystemIcons.Application.Save(stream);
            Theming.ThemeName = "TestTheme";

            Assert.NotNull(Theming.GetIcon("App"));
            // A missing theme file yields null rather than an exception.
            Assert.Null(Theming.GetImage("Missing.png"));
            var button = new TestButton();
            Theming.LoadButtonGraphics(button, "Ok");
            Assert.Null(button.DisabledImage);
            // Before any mouse event the button shows its normal image. Entering and pressing then
            // switch it to the hover and down images.
            Assert.Same(button.NormalImage, button.Image);
            button.Enter();
            Assert.Same(button.HoverImage, button.Image);
            button.Down();
            Assert.Same(button.DownImage, button.Image);
            // Disposing must also clear the image references on the button.
            Theming.DisposeButtonGraphics(button);
            Assert.Null(button.NormalImage);
        }

        [Fact]
        public void HoverMenuKeepsOneEntrySelectedAndPaintsHover()
        {
            var list = new HoverMenuList { SelectedColor = Color.Red, HoverColor = Color.Blue };
            var first = list.AddEntry("one", "first", null);
            var second = list.AddEntry("two", "second", null);
            first.Selected = true;
            // Selecting an entry deselects the others, so only the second entry stays selected.
            second.Selected = true;
            Assert.False(first.Selected);
            Assert.Same(second, list.Selected);

            // The entry's first child control is the panel that gets painted. Its protected
            // OnMouseEnter is invoked through reflection.
            var panel = first.Controls[0];
            typeof(Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] { EventArgs.Empty });
            Assert.Equal(Color.Blue, panel.BackColor);
            // The selected entry keeps SelectedColor while another entry is hovered.
            Assert.Equal(Color.Red, second.Controls[0].BackColor);
        }

        class TestForm : BorderLessForm
        {
            /// <summary>
            /// Builds the message for the form's own handle, passes it straight to WndProc and
            /// returns the Result it sets.
            /// </summary>
            public IntPtr HitTest() { var m = Message.Create(Handle, 0x84, IntPtr.Zero, IntPtr.Zero); WndProc(ref m); return m.Result; }
        }

        [Fact]
        public void BorderLessFormDragsFromAnywhereAndTogglesItsStyles()
        {
            using (var form = new TestForm { AllowFormMoving = true })
            {
                form.FormBorderStyle = FormBorderStyle.None;
                // Without a border and with AllowFormMoving, the hit test must answer 2.
                Assert.Equal((IntPtr)2, form.HitTest());
                form.FormBorderStyle = FormBorderStyle.Sizable;
                // This style bit must be set after switching to Sizable, and it must still be set
                // after the caption is hidden again.
                Assert.NotEqual(0, BorderLessForm.GetWindowLong(form.Handle, -16) & 0x00040000);
                form.ShowCaption = true;
                Assert.True(form.ShowCaption);
                form.ShowCaption = false;
                Assert.False(form.ShowCaption);
                Assert.NotEqual(0, BorderLessForm.GetWindowLong(form.Handle, -16) & 0x00040000);
                // Locking sizing pins MaximumSize to the current Size.
                form.LockFormSizing();
                Assert.Equal(form.Size, form.MaximumSize);
            }
        }
    }

    public class BrowserTests
    {
        /// <summary>
        /// The JSON "func" value "add" resolves to Add, with the "params" entries passed as strings
        /// by name. For example, a=2 and b=3 give "5".
        /// </summary>
        public class TestExecuter : JsonExecuter
        {
            public string Add(string a, string b) { return (int.Parse(a) + int.Parse(b)).ToString(); }
        }

        /// <summary>
        /// Reads the private Gecko control through reflection so the test can inspect what the
        /// wrapper sent to it.
        /// </summary>
        static Gecko.GeckoWebBrowser Engine(MCWebBrowserGecko browser)
        {
            return (Gecko.GeckoWebBrowser)typeof(MCWebBrowserGecko).GetField("_mGeckoWebBrowser", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(browser);
        }

        [Fact]
        public void GeckoBrowserNavigatesInvokesScriptsAndRunsJsonCalls()
        {
            var xul = Path.Combine(Path.GetTempPath(), "xulrunner-test");
            Directory.CreateDirectory(xul);
            // With Gecko forced and a data path that does not exist, no engine is chosen and
            // GeckoMissing reports a path.
            var browser = new MCWebBrowserGecko { ForceUseGecko = true, XULRunnerDataPath = Path.Combine(Path.GetTempPath(), "no-xul") };
            string missing = null;
            browser.GeckoMissing += (s, path) => missing = path;
            Assert.Equal(BrowserEngine.None, browser.BrowserEngine);
            Assert.NotNull(missing);

            // An empty xul.dll in the data folder is enough for Gecko to be reported as the
            // engine.
            File.WriteAllText(Path.Combine(xul, "xul.dll"), "");
            browser.XULRunnerDataPath = xul;
            Assert.Equal(BrowserEngine.Gecko, browser.BrowserEngine);
            browser.InitBrowserEngine();

            // The expected URL shows callmethod=5 inserted as a query string before the #x
            // fragment. The newline-separated header string becomes two headers, and the post
            // bytes pass through unchanged.
            browser.Navigate("http://example.invalid/page#x", "", Encoding.ASCII.GetBytes("a=1"), "X-One: 1\nX-Two: 2");
            var engine = Engine(browser);
            Assert.Equal("http://example.invalid/page?callmethod=5#x", engine.Url);
            Assert.Equal(new[] { "X-One", "X-Two" }, engine.Headers.HeaderList.Select(h => h.Key));
            Assert.Equal("a=1", Encoding.ASCII.GetString(engine.PostData.Data));

            browser.ProcessCommand("close");
            Assert.Contains("data: \"close\"", engine.Html);
            // The command is placed into the page as a quoted data string with quotes and
            // backslashes escaped, so say "hi" \ becomes say \"hi\" \\.
            browser.ProcessCommand("say \"hi\" \\");
            Assert.Contains("data: \"say \\\"hi\\\" \\\\\"", engine.Html);

            var parser = new JsonParser(new TestExecuter());
            // A leading # and URL-escaped JSON are accepted. The parser unescapes the JSON, calls
            // Add and evaluates the callback script with the result "5".
            parser.HandleFragment("#" + Uri.EscapeDataString("{\"func\":\"add\",\"params\":{\"a\":\"2\",\"b\":\"3\"},\"callback\":\"done\"}"), browser);
            Assert.Equal("clientEventDispatcher(\"done\", \"5\");", Gecko.AutoJSContext.EvaluatedScripts.Last());
            // A call without params has no assertion and only has to return without throwing.
            parser.HandleFragment("{\"func\":\"add\",\"callback\":\"done\"}", browser);

            int status = 0;
            browser.NavigateError += (s, e) => status = e.StatusCode;
            // Page text reading INVALID OAUTH CREDENTIALS must raise NavigateError with status
            // 401.
            engine.LoadHtml("<html><body>INVALID OAUTH CREDENTIALS</body></html>");
            Assert.Equal(401, status);

            string command = null;
            // ProcessCommand must pass its string unchanged to the OnProcessCommand handler.
            var caller = new ComCallerClass();
            caller.OnProcessCommand += c => command = c;
            caller.ProcessCommand("go");
            Assert.Equal("go", command);
        }

        [Fact]
        public void SimpleWebServerAnswersFromItsFunction()
        {
            // The function receives each request's context, and the string it returns becomes the
            // response body. The port is fixed at 18931.
            var server = new MCSimpleWebServer(c => "hello " + c.Request.Url.AbsolutePath, "http://127.0.0.1:18931/");
            server.Run();
            // Stop runs in finally, so the listener is shut down even when the download fails.
            try
            {
                using (var web = new WebClient())
                    Assert.Equal("hello /x", web.DownloadString("http://127.0.0.1:18931/x"));
            }
            finally { server.Stop(); }
        }
    }

    public class HelperTests
    {
        [Fact]
        public void LogExceptionWritesTheEventLog()
        {
            // The folder is created first, and the log file is then expected inside ExceptionLogs
            // next to the executable.
            var folder = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ExceptionLogs");
            Directory.CreateDirectory(folder);
            HelperFunctions.LogException(new InvalidOperationException("boom"), "while testing", false);
            // The file name is the executable's name without extension followed by "-Event.log".
            var log = File.ReadAllText(Path.Combine(folder, Path.GetFileNameWithoutExtension(Application.ExecutablePath) + "-Event.log"));
            // The entry is expected to hold "Error: " and the context text, then CRLF, then the
            // exception message.
            Assert.Contains("Error: while testing\r\nboom", log);
        }
    }
}
