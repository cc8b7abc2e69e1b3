// STAND-IN for GeckoFX (the Gecko/XULRunner browser engine for WinForms), which is a renderer and
// is not served on NuGet. It holds only the members that ZalbeLio calls. It renders nothing and runs
// no script: it keeps what it was told to load (HTML, URL, headers, scripts) and raises
// DocumentCompleted for a load, so that the code around it can run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Gecko.DOM;
using Gecko.Events;
using Gecko.IO;

[assembly: InternalsVisibleTo("ZentaVik.Tests")]

namespace Gecko
{
  public interface nsISupports
  {
  }

  public interface nsIMemory
  {
    void HeapMinimize(bool aImmediate);
  }

  internal class GeckoMemory : nsIMemory
  {
    /// <summary>
    /// Runs a .NET garbage collection instead of asking the browser engine to shrink its own heap.
    /// </summary>
    public void HeapMinimize(bool aImmediate)
    {
      GC.Collect();
      if (aImmediate)
        GC.WaitForPendingFinalizers();
    }
  }

  public static class Xpcom
  {
    private static readonly Dictionary<string, object> Services = new Dictionary<string, object>
    {
      { "@mozilla.org/xpcom/memory-service;1", new GeckoMemory() }
    };

    public static bool IsInitialized { get; private set; }

    /// <summary>
    /// The path is ignored and no engine is loaded; only the flag changes. GeckoFX would start
    /// XULRunner from that folder.
    /// </summary>
    public static void Initialize(string aXulRunnerPath)
    {
      IsInitialized = true;
    }

    public static T GetService<T>(string aContractId)
    {
      return (T)Services[aContractId];
    }

    public static void Shutdown()
    {
      IsInitialized = false;
    }
  }

  [Flags]
  public enum GeckoLoadFlags
  {
    None = 0,
    BypassHistory = 1
  }

  public class GeckoElement
  {
    public GeckoElement(string aInnerHtml)
    {
      InnerHtml = aInnerHtml;
    }

    public string InnerHtml { get; private set; }
  }

  public class GeckoDocument
  {
    public GeckoElement DocumentElement { get; internal set; }
  }

  public class GeckoDomWindow : nsISupports
  {
  }

  public class GeckoWindow
  {
    public GeckoWindow(string aHtml)
    {
      Document = new GeckoDocument { DocumentElement = new GeckoHtmlHtmlElement(aHtml) };
      DomWindow = new GeckoDomWindow();
    }

    public GeckoDocument Document { get; private set; }
    public IntPtr JSContext { get { return IntPtr.Zero; } }
    public GeckoDomWindow DomWindow { get; private set; }
  }

  public class JavascriptErrorEventArgs : EventArgs
  {
    public string Message { get; internal set; }
  }

  /// <summary>Keeps the scripts it was asked to evaluate; it evaluates none.</summary>
  public class AutoJSContext : IDisposable
  {
    internal static readonly List<string> EvaluatedScripts = new List<string>();

    public AutoJSContext(IntPtr aJsContext)
    {
    }

    public bool EvaluateScript(string aScript, nsISupports aTarget, out string aResult)
    {
      lock (EvaluatedScripts)
        EvaluatedScripts.Add(aScript);
      aResult = string.Empty;
      return false;
    }

    public void Dispose()
    {
    }
  }

  public class GeckoWebBrowser : Control
  {
    public delegate void JavascriptErrorEventHandler(object sender, JavascriptErrorEventArgs e);

    private readonly Dictionary<string, Action<string>> _messageListeners = new Dictionary<string, Action<string>>();

    public event EventHandler<GeckoNavigationErrorEventArgs> NavigationError;
    public event EventHandler<GeckoProgressEventArgs> ProgressChanged;
    public event EventHandler<GeckoDocumentCompletedEventArgs> DocumentCompleted;
    public event EventHandler<GeckoNSSErrorEventArgs> NSSError;
    public event JavascriptErrorEventHandler JavascriptError;

    public bool NoDefaultContextMenu { get; set; }

    public GeckoWindow Window { get; private set; }

    internal string Url { get; private set; }
    internal string Html { get; private set; }
    internal MimeInputStream Headers { get; private set; }
    internal MimeInputStream PostData { get; private set; }

    public string DocumentTitle
    {
      get
      {
        var lMatch = Regex.Match(Html ?? string.Empty, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return lMatch.Success ? lMatch.Groups[1].Value : string.Empty;
      }
    }

    /// <summary>
    /// The listener is stored but never called, as no page script runs to send a message.
    /// </summary>
    public void AddMessageEventListener(string aEventName, Action<string> aAction)
    {
      _messageListeners[aEventName] = aAction;
    }

    public void LoadHtml(string aHtml)
    {
      Load("about:blank", aHtml, null);
    }

    public void Navigate(string aUrl)
    {
      Load(aUrl, string.Empty, null);
    }

    public void Navigate(string aUrl, GeckoLoadFlags aFlags, string aReferrer, MimeInputStream aPostData, MimeInputStream aHeaders)
    {
      Load(aUrl, string.Empty, aHeaders, aPostData);
    }

    /// <summary>
    /// Does nothing: each load completes inside the call that started it, so no load is ever in
    /// progress.
    /// </summary>
    public void Stop()
    {
    }

    private void Load(string aUrl, string aHtml, MimeInputStream aHeaders, MimeInputStream aPostData = null)
    {
      Url = aUrl;
      Html = aHtml;
      Headers = aHeaders;
      PostData = aPostData;
      Window = new GeckoWindow(aHtml);
      // Raised synchronously before LoadHtml or Navigate returns, where GeckoFX raises it once the
      // page has loaded. NavigationError, ProgressChanged, NSSError and JavascriptError are never
      // raised.
      if (DocumentCompleted != null)
        DocumentCompleted(this, new GeckoDocumentCompletedEventArgs(new Uri(aUrl), Window));
    }
  }
}

namespace Gecko.DOM
{
  public class GeckoHtmlHtmlElement : GeckoElement
  {
    public GeckoHtmlHtmlElement(string aInnerHtml) : base(aInnerHtml)
    {
    }
  }
}

namespace Gecko.Events
{
  public class GeckoNavigationErrorEventArgs : EventArgs
  {
    public string Uri { get; internal set; }
    public int ErrorCode { get; internal set; }
  }

  public class GeckoProgressEventArgs : EventArgs
  {
    public long CurrentProgress { get; internal set; }
    public long MaximumProgress { get; internal set; }
  }

  public class GeckoDocumentCompletedEventArgs : EventArgs
  {
    public GeckoDocumentCompletedEventArgs(Uri aUri, GeckoWindow aWindow)
    {
      Uri = aUri;
      Window = aWindow;
    }

    public Uri Uri { get; private set; }
    public GeckoWindow Window { get; private set; }
  }

  public class GeckoNSSErrorEventArgs : EventArgs
  {
    public Uri Uri { get; internal set; }
  }
}

namespace Gecko.IO
{
  public class MimeInputStream
  {
    internal readonly List<KeyValuePair<string, string>> HeaderList = new List<KeyValuePair<string, string>>();

    public static MimeInputStream Create()
    {
      return new MimeInputStream();
    }

    internal byte[] Data { get; private set; }

    public bool AddContentLength { get; set; }

    public void AddHeader(string aName, string aValue)
    {
      HeaderList.Add(new KeyValuePair<string, string>(aName, aValue));
    }

    public void SetData(byte[] aData)
    {
      Data = aData;
    }
  }
}
