// STAND-IN for FiddlerCore (Telerik's HTTP proxy engine), which is not served on NuGet. Only the
// members the BrowserAnonymizer calls, doing the real work for plain HTTP: Startup listens on
// 127.0.0.1:port; each request becomes a Session and raises BeforeRequest; a response the handlers
// made goes back as it is, an aborted session is closed, and otherwise the request goes to the
// origin server, its response raises ResponseHeadersAvailable and BeforeResponse and goes back to
// the client. CONNECT is tunnelled as bytes (no HTTPS decryption: DecryptSSL is taken and ignored).
// RegisterAsSystemProxy writes the WinINET proxy values and Detach/Shutdown put back what was there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Fiddler
{
  [Flags]
  public enum FiddlerCoreStartupFlags
  {
    None = 0,
    RegisterAsSystemProxy = 1,
    DecryptSSL = 2,
    AllowRemoteClients = 8,
    ChainToUpstreamGateway = 16,
    MonitorAllConnections = 32,
    HookUsingPACFile = 64,
    CaptureLocalhostTraffic = 128,
    CaptureFTP = 256
  }

  /// <summary>
  /// These values are only stored. Apart from sHostsThatBypassFiddler, which Attach writes as the
  /// proxy override list, nothing here reads them, whereas FiddlerCore applies them to its HTTPS
  /// handling.
  /// </summary>
  public static class CONFIG
  {
    public static SslProtocols oAcceptedClientHTTPSProtocols { get; set; }
    public static SslProtocols oAcceptedServerHTTPSProtocols { get; set; }
    public static bool bMITM_HTTPS { get; set; }
    public static bool IgnoreServerCertErrors { get; set; }
    public static string sHostsThatBypassFiddler { get; set; }
  }

  public class NotificationEventArgs : EventArgs
  {
    public string NotifyString { get; internal set; }
  }

  public class LogEventArgs : EventArgs
  {
    public string LogString { get; internal set; }
  }

  public class Logger
  {
    public event EventHandler<LogEventArgs> OnLogString;

    internal void LogString(string text)
    {
      var handler = OnLogString;
      if (handler != null)
        handler(null, new LogEventArgs { LogString = text });
    }
  }

  public class PreferenceBag
  {
    private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();

    /// <summary>
    /// A preference is kept and never read, so setting one changes nothing in this stub, unlike
    /// FiddlerCore, where preferences tune the engine.
    /// </summary>
    public void SetBoolPref(string name, bool value)
    {
      lock (_bools)
        _bools[name] = value;
    }
  }

  public static class FiddlerApplication
  {
    public static readonly PreferenceBag Prefs = new PreferenceBag();
    public static readonly Logger Log = new Logger();

    public static event EventHandler<NotificationEventArgs> OnNotification;
    public static event SessionStateHandler BeforeRequest;
    public static event SessionStateHandler ResponseHeadersAvailable;
    public static event SessionStateHandler BeforeResponse;
    public static event SessionStateHandler BeforeReturningError;

    public static Proxy oProxy { get; private set; }

    /// <summary>
    /// Of the flags, only RegisterAsSystemProxy is acted on. The listener stays on loopback even
    /// with AllowRemoteClients, and requests go straight to the origin even with
    /// ChainToUpstreamGateway. FiddlerCore would instead accept other machines or chain to the
    /// upstream proxy.
    /// </summary>
    public static void Startup(int port, FiddlerCoreStartupFlags flags)
    {
      oProxy = new Proxy(port);
      if ((flags & FiddlerCoreStartupFlags.RegisterAsSystemProxy) != 0)
        oProxy.Attach();
      Notify("Proxy listening on 127.0.0.1:" + port);
    }

    public static void Shutdown()
    {
      if (oProxy == null)
        return;
      oProxy.Detach();
      oProxy.Stop();
      oProxy = null;
    }

    internal static void Notify(string text)
    {
      var handler = OnNotification;
      if (handler != null)
        handler(null, new NotificationEventArgs { NotifyString = text });
      Log.LogString(text);
    }

    internal static void Raise(SessionStateHandler handler, Session session)
    {
      if (handler != null)
        handler(session);
    }

    internal static void RaiseBeforeRequest(Session session) { Raise(BeforeRequest, session); }
    internal static void RaiseResponseHeadersAvailable(Session session) { Raise(ResponseHeadersAvailable, session); }
    internal static void RaiseBeforeResponse(Session session) { Raise(BeforeResponse, session); }
    /// <summary>
    /// Raised only when the origin server or tunnel target cannot be reached. Other failures just
    /// close the connection with a notification.
    /// </summary>
    internal static void RaiseBeforeReturningError(Session session) { Raise(BeforeReturningError, session); }
  }

  public class Proxy
  {
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private static readonly string[] ProxyValues = { "ProxyServer", "ProxyEnable", "ProxyOverride" };

    private readonly TcpListener _listener;
    private readonly int _port;
    private Dictionary<string, object> _savedValues;

    internal Proxy(int port)
    {
      _port = port;
      _listener = new TcpListener(IPAddress.Loopback, port);
      _listener.Start();
      new Thread(Accept) { IsBackground = true }.Start();
    }

    internal void Attach()
    {
      using (var key = Registry.CurrentUser.CreateSubKey(InternetSettings))
      {
        _savedValues = new Dictionary<string, object>();
        foreach (var name in ProxyValues)
          _savedValues[name] = key.GetValue(name);
        key.SetValue("ProxyServer", "127.0.0.1:" + _port);
        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        key.SetValue("ProxyOverride", CONFIG.sHostsThatBypassFiddler ?? string.Empty);
      }
    }

    public void Detach()
    {
      if (_savedValues == null)
        return;
      using (var key = Registry.CurrentUser.CreateSubKey(InternetSettings))
        foreach (var saved in _savedValues)
        {
          if (saved.Value == null)
            key.DeleteValue(saved.Key, false);
          else
            key.SetValue(saved.Key, saved.Value);
        }
      _savedValues = null;
    }

    internal void Stop()
    {
      _listener.Stop();
    }

    private void Accept()
    {
      try
      {
        while (true)
        {
          var client = _listener.AcceptTcpClient();
          new Thread(() => Handle(client)) { IsBackground = true }.Start();
        }
      }
      catch (SocketException)
      {
        // stopped
      }
      catch (ObjectDisposedException)
      {
        // stopped
      }
    }

    /// <summary>
    /// Each client connection carries one request, and every response is sent with Connection:
    /// close. No client connection is kept alive for a further request, as FiddlerCore can do.
    /// </summary>
    private static void Handle(TcpClient client)
    {
      using (client)
      {
        try
        {
          var stream = client.GetStream();
          var session = ReadRequest(stream);
          if (session == null)
            return;

          FiddlerApplication.RaiseBeforeRequest(session);
          if (session.IsAborted)
            return;
          if (session.BypassServer)
            WriteResponse(stream, session);
          else if (session.isTunnel)
            Tunnel(stream, session);
          else
            Forward(stream, session);
        }
        catch (Exception ex)
        {
          // a request it cannot read or serve ends its own connection only
          FiddlerApplication.Notify("Connection closed: " + ex.Message);
        }
      }
    }

    private static string ReadLine(Stream stream)
    {
      var line = new StringBuilder();
      int b;
      while ((b = stream.ReadByte()) >= 0 && b != '\n')
        if (b != '\r')
          line.Append((char)b);
      return b < 0 && line.Length == 0 ? null : line.ToString();
    }

    private static void ReadHeaders(Stream stream, HTTPHeaders headers)
    {
      string line;
      while (!string.IsNullOrEmpty(line = ReadLine(stream)))
      {
        var colon = line.IndexOf(':');
        if (colon > 0)
          headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
      }
    }

    private static byte[] ReadBody(Stream stream, HTTPHeaders headers, bool toEnd)
    {
      var body = new MemoryStream();
      if (headers["Transfer-Encoding"].Equals("chunked", StringComparison.OrdinalIgnoreCase))
      {
        int size;
        while ((size = Convert.ToInt32(ReadLine(stream).Split(';')[0].Trim(), 16)) > 0)
        {
          Copy(stream, body, size);
          ReadLine(stream);
        }
        ReadHeaders(stream, new HTTPHeaders());
        headers.Remove("Transfer-Encoding");
      }
      else if (headers.Exists("Content-Length"))
        Copy(stream, body, long.Parse(headers["Content-Length"]));
      else if (toEnd)
        stream.CopyTo(body);
      return body.ToArray();
    }

    private static void Copy(Stream from, Stream to, long count)
    {
      var buffer = new byte[8192];
      int read;
      while (count > 0 && (read = from.Read(buffer, 0, (int)Math.Min(buffer.Length, count))) > 0)
      {
        to.Write(buffer, 0, read);
        count -= read;
      }
    }

    private static Session ReadRequest(Stream stream)
    {
      var requestLine = ReadLine(stream);
      if (string.IsNullOrEmpty(requestLine))
        return null;
      var parts = requestLine.Split(' ');
      var method = parts[0].ToUpperInvariant();
      var session = new Session(method, method == "CONNECT" ? "http://" + parts[1] : parts[1]);
      ReadHeaders(stream, session.oRequest.headers);
      session.RequestBody = ReadBody(stream, session.oRequest.headers, false);
      return session;
    }

    private static void WriteResponse(Stream stream, Session session)
    {
      session.oResponse.headers.Remove("Transfer-Encoding");
      if (session.RequestMethod != "HEAD")
        session.oResponse["Content-Length"] = session.ResponseBody.Length.ToString();
      session.oResponse["Connection"] = "close";
      var head = session.oResponse.headers.Serialize(string.Format("HTTP/1.1 {0} {1}", session.responseCode, ((HttpStatusCode)session.responseCode)));
      var bytes = Encoding.ASCII.GetBytes(head);
      stream.Write(bytes, 0, bytes.Length);
      stream.Write(session.ResponseBody, 0, session.ResponseBody.Length);
    }

    private static void Forward(Stream client, Session session)
    {
      var uri = new Uri(session.fullUrl);
      var origin = Connect(client, session, uri.Host, uri.Port, uri.Authority);
      if (origin == null)
        return;

      using (origin)
      {
        var server = origin.GetStream();
        session.oRequest.headers["Connection"] = "close";
        session.oRequest.headers.Remove("Proxy-Connection");
        var head = Encoding.ASCII.GetBytes(session.oRequest.headers.Serialize(string.Format("{0} {1} HTTP/1.1", session.RequestMethod, uri.PathAndQuery)));
        server.Write(head, 0, head.Length);
        server.Write(session.RequestBody, 0, session.RequestBody.Length);

        var statusLine = ReadLine(server) ?? "HTTP/1.1 502 Bad Gateway";
        session.responseCode = int.Parse(statusLine.Split(' ')[1]);
        ReadHeaders(server, session.oResponse.headers);
        FiddlerApplication.RaiseResponseHeadersAvailable(session);
        session.ResponseBody = session.RequestMethod == "HEAD" ? new byte[0] : ReadBody(server, session.oResponse.headers, true);
        FiddlerApplication.RaiseBeforeResponse(session);
        WriteResponse(client, session);
      }
    }

    /// <summary>
    /// The connection to the origin server or the tunnel's target; null when it cannot be reached,
    /// and the client has then been answered with a 502.
    /// </summary>
    private static TcpClient Connect(Stream client, Session session, string host, int port, string authority)
    {
      try
      {
        return new TcpClient(host, port);
      }
      catch (SocketException ex)
      {
        session.utilCreateResponseAndBypassServer();
        session.responseCode = 502;
        session.oResponse["Content-Type"] = "text/html; charset=UTF-8";
        session.utilSetResponseBody(string.Format("Fiddler: the connection to '{0}' failed: {1}", authority, ex.Message));
        FiddlerApplication.RaiseBeforeReturningError(session);
        WriteResponse(client, session);
        return null;
      }
    }

    private static void Tunnel(Stream client, Session session)
    {
      var authority = session.fullUrl.Substring("http://".Length);
      var target = authority.Split(':');
      var origin = Connect(client, session, target[0], target.Length > 1 ? int.Parse(target[1]) : 443, authority);
      if (origin == null)
        return;

      using (origin)
      {
        var server = origin.GetStream();
        var established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
        client.Write(established, 0, established.Length);
        var upstream = new Thread(() =>
        {
          // either side may have closed the tunnel already: that ends the tunnel, and nothing else
          try { client.CopyTo(server); } catch (Exception) { }
          try { origin.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
        }) { IsBackground = true };
        upstream.Start();
        server.CopyTo(client);
      }
    }
  }
}
