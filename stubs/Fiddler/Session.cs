// STAND-IN for FiddlerCore's sessions and headers (see Proxy.cs). Only the members the
// BrowserAnonymizer calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Fiddler
{
  public class HTTPHeaderItem
  {
    public HTTPHeaderItem(string name, string value)
    {
      Name = name;
      Value = value;
    }

    public string Name { get; set; }
    public string Value { get; set; }

    public override string ToString()
    {
      return Name + ": " + Value;
    }
  }

  public class HTTPHeaders : IEnumerable<HTTPHeaderItem>
  {
    private readonly List<HTTPHeaderItem> _items = new List<HTTPHeaderItem>();

    public string this[string name]
    {
      get
      {
        var item = _items.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return item == null ? string.Empty : item.Value;
      }
      set
      {
        Remove(name);
        Add(name, value);
      }
    }

    public HTTPHeaderItem Add(string name, string value)
    {
      var item = new HTTPHeaderItem(name, value);
      _items.Add(item);
      return item;
    }

    public bool Remove(HTTPHeaderItem item)
    {
      return _items.Remove(item);
    }

    public void Remove(string name)
    {
      _items.RemoveAll(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public bool Exists(string name)
    {
      return _items.Any(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public IEnumerator<HTTPHeaderItem> GetEnumerator()
    {
      return _items.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    internal string Serialize(string firstLine)
    {
      var text = new StringBuilder(firstLine + "\r\n");
      foreach (var item in _items)
        text.Append(item + "\r\n");
      return text.Append("\r\n").ToString();
    }
  }

  public class HTTPRequestHeaders : HTTPHeaders
  {
  }

  public class HTTPResponseHeaders : HTTPHeaders
  {
  }

  public class ClientChatter
  {
    public readonly HTTPRequestHeaders headers = new HTTPRequestHeaders();
  }

  public class ServerChatter
  {
    public readonly HTTPResponseHeaders headers = new HTTPResponseHeaders();

    public string this[string name]
    {
      get { return headers[name]; }
      set { headers[name] = value; }
    }

    public string MIMEType
    {
      get { return headers["Content-Type"].Split(';')[0].Trim(); }
    }
  }

  public delegate void SessionStateHandler(Session oSession);

  public class Session
  {
    public readonly ClientChatter oRequest = new ClientChatter();
    public readonly ServerChatter oResponse = new ServerChatter();

    public Session(string method, string fullUrl)
    {
      RequestMethod = method;
      this.fullUrl = fullUrl;
      responseCode = 200;
    }

    public string RequestMethod { get; private set; }
    public string fullUrl { get; private set; }
    public bool isTunnel { get { return RequestMethod == "CONNECT"; } }
    public bool isHTTPS { get { return fullUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase); } }
    /// <summary>
    /// Kept but never read. The stub always reads the whole response before BeforeResponse, so
    /// changes made there always reach the client, whereas FiddlerCore streams a response that is
    /// not buffered.
    /// </summary>
    public bool bBufferResponse { get; set; }
    public int responseCode { get; set; }
    internal byte[] RequestBody = new byte[0];
    internal byte[] ResponseBody = new byte[0];
    internal bool IsAborted { get; private set; }
    internal bool BypassServer { get; private set; }

    public void Abort()
    {
      IsAborted = true;
    }

    public void utilCreateResponseAndBypassServer()
    {
      BypassServer = true;
      foreach (var header in oResponse.headers)
        oResponse.headers.Remove(header);
      ResponseBody = new byte[0];
    }

    public void utilSetResponseBody(string body)
    {
      ResponseBody = Encoding.UTF8.GetBytes(body);
    }

    /// <summary>
    /// Always decodes as UTF-8 whatever charset the Content-Type names, as utilSetResponseBody
    /// always encodes; FiddlerCore picks the encoding from the response.
    /// </summary>
    public string GetResponseBodyAsString()
    {
      return Encoding.UTF8.GetString(ResponseBody);
    }

    /// <summary>Undoes the response's Content-Encoding (gzip, deflate) and chunking.</summary>
    public void utilDecodeResponse()
    {
      var encoding = oResponse.headers["Content-Encoding"].ToLowerInvariant();
      if (encoding == "gzip" || encoding == "deflate")
      {
        using (var input = new MemoryStream(ResponseBody))
        using (var decoder = encoding == "gzip" ? (Stream)new GZipStream(input, CompressionMode.Decompress) : new DeflateStream(input, CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
          decoder.CopyTo(output);
          ResponseBody = output.ToArray();
        }
      }
      oResponse.headers.Remove("Content-Encoding");
      oResponse.headers.Remove("Transfer-Encoding");
    }

    public bool utilReplaceRegexInResponse(string regex, string replacement)
    {
      var body = GetResponseBodyAsString();
      var replaced = Regex.Replace(body, regex, replacement);
      utilSetResponseBody(replaced);
      return replaced != body;
    }
  }
}
