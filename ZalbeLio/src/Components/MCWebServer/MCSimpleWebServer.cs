/*
 * Serves HTTP on the given prefixes, taking each response body from a caller-supplied function.
 * The constructor validates its input, registers the prefixes and starts listening at once. Run
 * moves the accept loop onto a thread-pool thread, where each blocking GetContext result is queued
 * as its own work item. That item calls the function, writes the text as UTF-8 with a matching
 * length and closes the output in a finally block. Stop ends listening, and the loop exits through
 * its silent catch.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace ZalbeLio.Components.MCWebServer
{
  public class MCSimpleWebServer
  {
    private readonly Func<HttpListenerContext, string> _responderMethod;
    private readonly HttpListener _listener = new HttpListener();

    public MCSimpleWebServer(string[] prefixes, Func<HttpListenerContext, string> method)
    {
      if (!HttpListener.IsSupported)
        throw new NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");
      if (prefixes == null || prefixes.Length == 0)
        throw new ArgumentException("prefixes");
      if (method == null)
        throw new ArgumentException("method");
      foreach (string prefix in prefixes)
        this._listener.Prefixes.Add(prefix);
      this._responderMethod = method;
      this._listener.Start();
    }

    /// <summary>
    /// Puts the function first so prefixes can be listed as params.
    /// </summary>
    public MCSimpleWebServer(Func<HttpListenerContext, string> method, params string[] prefixes)
      : this(prefixes, method)
    {
    }

    public void Run()
    {
      ThreadPool.QueueUserWorkItem(o =>
      {
        Console.WriteLine("Webserver running...");
        try
        {
          while (this._listener.IsListening)
          {
            ThreadPool.QueueUserWorkItem(c =>
            {
              HttpListenerContext httpListenerContext = c as HttpListenerContext;
              try
              {
                string response = this._responderMethod(httpListenerContext);
                byte[] bytes = Encoding.UTF8.GetBytes(response);
                // The length counts UTF-8 bytes, not characters: "é" is one character but two
                // bytes.
                httpListenerContext.Response.ContentLength64 = bytes.Length;
                httpListenerContext.Response.OutputStream.Write(bytes, 0, bytes.Length);
              }
              catch
              {
              }
              finally
              {
                httpListenerContext.Response.OutputStream.Close();
              }
            }, this._listener.GetContext());
          }
        }
        catch
        {
        }
      });
    }

    public void Stop()
    {
      this._listener.Stop();
      this._listener.Close();
    }
  }
}
