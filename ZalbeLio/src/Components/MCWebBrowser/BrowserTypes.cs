/*
 * Declares the browser engine choice and the delegate signatures for commands, navigation errors,
 * a missing XulRunner path, and callbacks that hand over a result with the Gecko browser.
 */
namespace ZalbeLio.Components.MCWebBrowser
{
  public enum BrowserEngine
  {
    None,
    InternetExplorer,
    Gecko
  }

  public delegate void ProcessCommandEvent(string aCommand);

  public delegate void WebBrowserNavigateErrorEventHandler(object sender, WebBrowserNavigateErrorEventArgs e);

  public delegate void GeckoMissingEvent(object sender, string aXulRunnerPath);
}

namespace ZalbeLio.Components.JsonExecutor
{
  public delegate object BrowserCallBackDelegate(object result, ZalbeLio.Components.MCWebBrowser.MCWebBrowserGecko document);
}
