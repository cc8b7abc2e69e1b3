/*
 * Hosts one of two browser controls inside a panel: the McWebBrowser control for the Internet
 * Explorer engine, or a Gecko (XULRunner) browser. It exposes one set of navigation, scripting and
 * event members that forward to whichever control exists. InitBrowserEngine must run before the
 * other members. It disposes any existing control, asks the BrowserEngine property which engine
 * the machine supports, creates that control and wires its events to this panel's events. After
 * that, each call checks _GetBrowserEngine, which looks only at the created control, to pick the
 * Gecko or IE branch. A static instance count shared by all panels decides when Dispose shuts down
 * the Gecko runtime.
 */
using Gecko;
using Gecko.DOM;
using Gecko.Events;
using Gecko.IO;
using Newtonsoft.Json;
using ZalbeLio.Helpers;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;

namespace ZalbeLio.Components.MCWebBrowser
{
  [ComVisible(true)]
  [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
  public class MCWebBrowserGecko : Panel
  {
    /// <summary>
    /// Counts live panels across the process. The constructor increments it and Dispose decrements
    /// it, so Xpcom is shut down only when the last panel goes, whichever engine each one used.
    /// </summary>
    private static int _mInstanceCounter;
    /// <summary>
    /// Backing value for IsWebBrowserContextMenuEnabled, kept so that a setting made before
    /// InitBrowserEngine is applied to the control created later.
    /// </summary>
    private bool _mContextMenu;
    private GeckoWebBrowser _mGeckoWebBrowser;
    private MimeInputStream _mLastHeaders;
    private McWebBrowser _mMcWebBrowser;
    /// <summary>
    /// Memory service that CleanUpMemory fetches on its first Gecko call and reuses on later calls.
    /// </summary>
    private nsIMemory _mGeckoMemoryManager;

    [Browsable(true)]
    [Category("Gecko")]
    public bool ForceUseGecko { get; set; }

    [Category("Gecko")]
    [Browsable(true)]
    public string XULRunnerDataPath { get; set; }

    [Category("Gecko")]
    [Browsable(true)]
    public int MinimalIEVersionBeforeUseGecko { get; set; }

    [Category("Browser")]
    [Browsable(true)]
    public bool IsWebBrowserContextMenuEnabled
    {
      get
      {
        return this._mContextMenu;
      }
      set
      {
        this._mContextMenu = value;
        // Gecko takes the setting inverted: NoDefaultContextMenu set to true hides the menu.
        if (this._mGeckoWebBrowser != null)
          this._mGeckoWebBrowser.NoDefaultContextMenu = !value;
        if (this._mMcWebBrowser == null)
          return;
        this._mMcWebBrowser.IsWebBrowserContextMenuEnabled = value;
      }
    }

    public string DocumentTitle
    {
      get
      {
        // Chooses by the control that was actually created, not by the BrowserEngine property, so
        // no engine detection runs here.
        if (this._GetBrowserEngine() == BrowserEngine.Gecko)
          return this._mGeckoWebBrowser.DocumentTitle;
        return this._mMcWebBrowser.DocumentTitle;
      }
    }

    public BrowserEngine BrowserEngine
    {
      get
      {
        // Evaluated anew on each read. Unless ForceUseGecko is set, an installed IE at or above
        // MinimalIEVersionBeforeUseGecko wins. Otherwise Gecko is chosen only if xul.dll exists in
        // the resolved XULRunner folder, and each failed read raises GeckoMissing with that folder
        // before returning None.
        if (!this.ForceUseGecko && this.IsMinimumIEVersionAvailable())
          return BrowserEngine.InternetExplorer;
        if (File.Exists(Path.Combine(this.GetXULRunnerDataPath(), "xul.dll")))
          return BrowserEngine.Gecko;
        if (this.GeckoMissing != null)
          this.GeckoMissing(this, this.GetXULRunnerDataPath());
        return BrowserEngine.None;
      }
    }

    public event ProcessCommandEvent OnProcessCommand;

    public event WebBrowserNavigateErrorEventHandler NavigateError;

    public event WebBrowserProgressChangedEventHandler ProgressChanged;

    public event WebBrowserDocumentCompletedEventHandler DocumentCompleted;

    public event GeckoMissingEvent GeckoMissing;

    public MCWebBrowserGecko()
    {
      // Defaults: IE 9 or newer is preferred over Gecko, and the runtime is looked for in
      // data\xulrunner under the application path (see GetXULRunnerDataPath).
      this.ForceUseGecko = false;
      this.XULRunnerDataPath = ".\\data\\xulrunner\\";
      this.MinimalIEVersionBeforeUseGecko = 9;
      Interlocked.Increment(ref MCWebBrowserGecko._mInstanceCounter);
    }

    public void InitBrowserEngine()
    {
      // Detaching and disposing both old controls first lets this method be called again to switch
      // engines, so _GetBrowserEngine then sees only the new control.
      if (this._mGeckoWebBrowser != null)
      {
        this._mGeckoWebBrowser.Parent = null;
        this._mGeckoWebBrowser.Dispose();
        this._mGeckoWebBrowser = null;
      }
      if (this._mMcWebBrowser != null)
      {
        this._mMcWebBrowser.Parent = null;
        this._mMcWebBrowser.Dispose();
        this._mMcWebBrowser = null;
      }
      // When the property yields None, no control is created and _GetBrowserEngine keeps returning
      // None.
      switch (this.BrowserEngine)
      {
        case BrowserEngine.InternetExplorer:
          this._mMcWebBrowser = new McWebBrowser();
          this._mMcWebBrowser.Parent = this;
          this._mMcWebBrowser.Dock = DockStyle.Fill;
          this._mMcWebBrowser.IsWebBrowserContextMenuEnabled = this.IsWebBrowserContextMenuEnabled;
          this._mMcWebBrowser.OnProcessCommand += new ProcessCommandEvent(this._mMcWebBrowser_OnProcessCommand);
          this._mMcWebBrowser.ProgressChanged += new WebBrowserProgressChangedEventHandler(this._mMcWebBrowser_ProgressChanged);
          this._mMcWebBrowser.NavigateError += new WebBrowserNavigateErrorEventHandler(this._mMcWebBrowser_NavigateError);
          this._mMcWebBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this._mMcWebBrowser_DocumentCompleted);
          break;
        case BrowserEngine.Gecko:
          // Xpcom is process-wide, so only the first Gecko panel initializes it and later panels
          // reuse it.
          if (!Xpcom.IsInitialized)
            Xpcom.Initialize(this.GetXULRunnerDataPath());
          this._mGeckoWebBrowser = new GeckoWebBrowser();
          this._mGeckoWebBrowser.Parent = this;
          this._mGeckoWebBrowser.Dock = DockStyle.Fill;
          this._mGeckoWebBrowser.NoDefaultContextMenu = !this.IsWebBrowserContextMenuEnabled;
          // Runs after _mGeckoWebBrowser is assigned, so Navigate takes its Gecko branch and loads
          // the blank page before the event handlers below are attached.
          this.Navigate(string.Empty);
          this._mGeckoWebBrowser.NavigationError += new EventHandler<GeckoNavigationErrorEventArgs>(this._mGeckoWebBrowser_NavigationError);
          this._mGeckoWebBrowser.ProgressChanged += new EventHandler<GeckoProgressEventArgs>(this._mGeckoWebBrowser_ProgressChanged);
          this._mGeckoWebBrowser.DocumentCompleted += new EventHandler<GeckoDocumentCompletedEventArgs>(this._mGeckoWebBrowser_DocumentCompleted);
          this._mGeckoWebBrowser.NSSError += new EventHandler<GeckoNSSErrorEventArgs>(this._mGeckoWebBrowser_NSSError);
          this._mGeckoWebBrowser.DragEnter += new DragEventHandler(this._mGeckoWebBrowser_DragEnter);
          this._mGeckoWebBrowser.DragDrop += new DragEventHandler(this._mGeckoWebBrowser_DragDrop);
          this._mGeckoWebBrowser.JavascriptError += new GeckoWebBrowser.JavascriptErrorEventHandler(this._mGeckoWebBrowser_JavascriptError);
          // Pages built by ProcessCommand dispatch a "ProcessCommand" message event. Its data
          // arrives here and is raised as OnProcessCommand through the same handler the IE control
          // uses.
          this._mGeckoWebBrowser.AddMessageEventListener("ProcessCommand", new Action<string>(this._mMcWebBrowser_OnProcessCommand));
          break;
      }
    }

    private void _mGeckoWebBrowser_JavascriptError(object sender, JavascriptErrorEventArgs e)
    {
      Debug.WriteLine("JS ERROR: " + e.Message);
    }

    /// <summary>
    /// Setting the effect to None on both enter and drop refuses every drag onto the Gecko page.
    /// </summary>
    private void _mGeckoWebBrowser_DragDrop(object sender, DragEventArgs e)
    {
      e.Effect = DragDropEffects.None;
    }

    private void _mGeckoWebBrowser_DragEnter(object sender, DragEventArgs e)
    {
      e.Effect = DragDropEffects.None;
    }

    public void CleanUpMemory()
    {
      // Does nothing for IE or before InitBrowserEngine. For Gecko it calls HeapMinimize with its
      // immediate flag set.
      if (this._GetBrowserEngine() != BrowserEngine.Gecko)
        return;
      if (this._mGeckoMemoryManager == null)
        this._mGeckoMemoryManager = Xpcom.GetService<nsIMemory>("@mozilla.org/xpcom/memory-service;1");
      this._mGeckoMemoryManager.HeapMinimize(true);
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      // The count is decremented only on a disposing call. When it reaches zero Xpcom is shut
      // down, and any exception from the shutdown is only written to debug output.
      if (disposing)
      {
        Interlocked.Decrement(ref MCWebBrowserGecko._mInstanceCounter);
        if (MCWebBrowserGecko._mInstanceCounter == 0)
        {
          try
          {
            Xpcom.Shutdown();
          }
          catch (Exception ex)
          {
            Debug.WriteLine("Exception during Gecko shutdown " + ex.Message);
          }
        }
      }
    }

    private void _mGeckoWebBrowser_NSSError(object sender, GeckoNSSErrorEventArgs e)
    {
      Debug.WriteLine("NSSERRR " + e.Uri);
    }

    private void _mGeckoWebBrowser_DocumentCompleted(object sender, GeckoDocumentCompletedEventArgs e)
    {
      // Subscribers get DocumentCompleted first. The loaded markup is then searched for the
      // literal "<body>INVALID OAUTH CREDENTIALS</body>", and a match is also reported as a
      // NavigateError with status 401.
      if (this.DocumentCompleted != null)
        this.DocumentCompleted(this, new WebBrowserDocumentCompletedEventArgs(e.Uri));
      GeckoHtmlHtmlElement htmlElement = e.Window.Document.DocumentElement as GeckoHtmlHtmlElement;
      if (htmlElement != null && htmlElement.InnerHtml.Contains("<body>INVALID OAUTH CREDENTIALS</body>") && this.NavigateError != null)
        this.NavigateError(this, new WebBrowserNavigateErrorEventArgs(e.Uri.ToString(), "", 401, false));
    }

    private void _mMcWebBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
    {
      if (this.DocumentCompleted == null)
        return;
      this.DocumentCompleted(this, e);
    }

    private void _mGeckoWebBrowser_ProgressChanged(object sender, GeckoProgressEventArgs e)
    {
      if (this.ProgressChanged == null)
        return;
      // Gecko's current and maximum progress are passed through unchanged as the WinForms progress
      // pair.
      this.ProgressChanged(this, new WebBrowserProgressChangedEventArgs(e.CurrentProgress, e.MaximumProgress));
    }

    private void _mMcWebBrowser_ProgressChanged(object sender, WebBrowserProgressChangedEventArgs e)
    {
      if (this.ProgressChanged == null)
        return;
      this.ProgressChanged(this, e);
    }

    private string GetXULRunnerDataPath()
    {
      // Only paths starting with ".\" are made absolute. For example, AppPath "C:\App" and
      // ".\data\xulrunner\" combine to "C:\App\.\data\xulrunner\", and Replace drops the "\.\" to
      // give "C:\App\data\xulrunner\". Any other path is returned as given.
      if (this.XULRunnerDataPath.StartsWith(".\\"))
        return Path.Combine(Theming.Theming.AppPath, this.XULRunnerDataPath).Replace("\\.\\", "\\");
      return this.XULRunnerDataPath;
    }

    private BrowserEngine _GetBrowserEngine()
    {
      // Reports the control that InitBrowserEngine actually created, checking Gecko first.
      if (this._mGeckoWebBrowser == null && this._mMcWebBrowser == null)
        return BrowserEngine.None;
      if (this._mGeckoWebBrowser != null)
        return BrowserEngine.Gecko;
      return BrowserEngine.InternetExplorer;
    }

    public bool IsMinimumIEVersionAvailable()
    {
      // Creates and disposes a temporary WinForms WebBrowser just to read the installed IE
      // version, so each call pays for a control. For example, version 11.0 compared with 9.0
      // gives a positive result, so IE is used.
      using (WebBrowser webBrowser = new WebBrowser())
        return webBrowser.Version.CompareTo(new Version(this.MinimalIEVersionBeforeUseGecko, 0)) >= 0;
    }

    public void ProcessCommand(string aCommand)
    {
      // Blanks the page, then loads a page whose onload dispatches a "ProcessCommand" MessageEvent
      // carrying the command, which the listener added in InitBrowserEngine turns back into
      // OnProcessCommand. JsonConvert.ToString quotes and escapes the command as a JavaScript
      // string literal, so say "hi" becomes "say \"hi\"".
      if (this._GetBrowserEngine() == BrowserEngine.Gecko)
      {
        this.Navigate(string.Empty);
        string html = "<!DOCTYPE html><html><head><script type='text/javascript'>window.onload= function() {var event = new MessageEvent('ProcessCommand',  { data: " + JsonConvert.ToString(aCommand) + " }); document.dispatchEvent (event)}</script></head><body></body></html>";
        this._mGeckoWebBrowser.LoadHtml(html);
      }
      else
      {
        if (this._GetBrowserEngine() != BrowserEngine.InternetExplorer)
          return;
        // Passes the same JSON-quoted literal to window.external.ProcessCommand in a page set
        // through DocumentText.
        this._mMcWebBrowser.DocumentText = string.Format("<script>window.external.ProcessCommand({0});</script>", JsonConvert.ToString(aCommand));
      }
    }

    public object InvokeScript(string aScriptName, object[] args)
    {
      if (this._GetBrowserEngine() == BrowserEngine.Gecko)
      {
        using (AutoJSContext autoJsContext = new AutoJSContext(this._mGeckoWebBrowser.Window.JSContext))
        {
          string result = "";
          // With null args the function is called with no arguments, and the evaluation's result
          // comes back as a string.
          if (args == null)
          {
            autoJsContext.EvaluateScript(aScriptName + "()", (nsISupports) this._mGeckoWebBrowser.Window.DomWindow, out result);
            return result;
          }
          string arguments = "";
          // Each argument is JSON-serialized after a ", " prefix, and the leading separator is
          // then trimmed. For example, args {1, "a"} build `, 1, "a"` and run `f(1, "a");`, while
          // an empty array runs `f();`.
          foreach (object arg in args)
            arguments = arguments + ", " + JsonConvert.SerializeObject(arg);
          string script = string.Format("{0}({1});", aScriptName, arguments.Trim(',', ' '));
          autoJsContext.EvaluateScript(script, (nsISupports) this._mGeckoWebBrowser.Window.DomWindow, out result);
          return result;
        }
      }
      else
      {
        // Returns whatever the IE control's InvokeScript returns, or null when no IE control
        // exists.
        if (this._mMcWebBrowser != null)
          return this._mMcWebBrowser.InvokeScript(aScriptName, args);
        return null;
      }
    }

    public void InvokeScript(string aScriptName)
    {
      // The script's result is discarded.
      this.InvokeScript(aScriptName, null);
    }

    public void Navigate(string urlString)
    {
      if (this._GetBrowserEngine() == BrowserEngine.Gecko)
      {
        // An empty URL or "about:blank" is replaced by a minimal HTML document loaded in place
        // rather than navigated to.
        if (string.IsNullOrEmpty(urlString) || urlString.Equals("about:blank"))
          this._mGeckoWebBrowser.LoadHtml("<!DOCTYPE html>\r\n\t\t\t                     <html><head>\r\n\t\t\t\t\t\t\t    </head><body></body></html>");
        else
          this._mGeckoWebBrowser.Navigate(urlString);
      }
      else
        this._mMcWebBrowser.Navigate(urlString);
    }

    public void Navigate(string urlString, string targetFrameName, byte[] postData, string additionalHeaders)
    {
      if (this._GetBrowserEngine() == BrowserEngine.Gecko)
      {
        // In the Gecko branch the URL gets "callmethod=5" through
        // HelperFunctions.AddParameterToURL, targetFrameName is not used, and the load bypasses
        // session history.
        urlString = HelperFunctions.AddParameterToURL(urlString, "callmethod=5");
        MimeInputStream headerStream = MimeInputStream.Create();
        MimeInputStream postStream = null;
        // A body stream is created only when postData is given, and AddContentLength has that
        // stream carry a Content-Length header.
        if (postData != null)
        {
          postStream = MimeInputStream.Create();
          postStream.AddContentLength = true;
          postStream.SetData(postData);
        }
        this._mLastHeaders = MimeInputStream.Create();
        // Lines split on '\n' are each cut at their first colon, and lines without a colon are
        // skipped; Trim removes a trailing '\r'. For example, "Authorization: Bearer x:y\r" yields
        // name "Authorization" and value "Bearer x:y". Each header goes both to the request and to
        // _mLastHeaders, which is recreated on every call.
        foreach (string line in additionalHeaders.Split('\n'))
        {
          string[] header = line.Split(new[] { ':' }, 2);
          if (header.Length < 2)
            continue;
          headerStream.AddHeader(header[0].Trim(), header[1].Trim());
          this._mLastHeaders.AddHeader(header[0].Trim(), header[1].Trim());
        }
        this._mGeckoWebBrowser.Navigate(urlString, GeckoLoadFlags.BypassHistory, string.Empty, postStream, headerStream);
      }
      else
        this._mMcWebBrowser.Navigate(urlString, targetFrameName, postData, additionalHeaders);
    }

    public void Stop()
    {
      if (this._GetBrowserEngine() == BrowserEngine.Gecko)
        this._mGeckoWebBrowser.Stop();
      else
        this._mMcWebBrowser.Stop();
    }

    private void _mGeckoWebBrowser_NavigationError(object sender, GeckoNavigationErrorEventArgs e)
    {
      if (this.NavigateError == null)
        return;
      // The Gecko error code fills the status-code position of the WinForms args, with an empty
      // target frame.
      this.NavigateError(this, new WebBrowserNavigateErrorEventArgs(e.Uri, "", e.ErrorCode, false));
    }

    private void _mMcWebBrowser_NavigateError(object sender, WebBrowserNavigateErrorEventArgs e)
    {
      if (this.NavigateError == null)
        return;
      this.NavigateError(this, e);
    }

    private void _mMcWebBrowser_OnProcessCommand(string aCommand)
    {
      if (this.OnProcessCommand == null)
        return;
      // Relays commands from either engine to this panel's subscribers.
      this.OnProcessCommand(aCommand);
    }
  }
}
