/*
 * Runs a local FiddlerCore proxy on port 8887 that becomes the system proxy while protection is
 * on, and filters traffic through one shared rule list. Rules loaded from line-based text or from
 * XML rulesets go into FilterList. On each request the proxy strips or rewrites headers, blocks
 * matching URLs with a block page or an abort, notifies listeners, and applies the first matching
 * redirect rule. Text responses are buffered so content rules can cut out regex matches.
 * StartProtection backs up the current user's proxy registry values before registering the proxy,
 * and StopProtection restores them. Optional SSL decryption relies on a generated root
 * certificate, which the remaining methods create, export as PEM and install into or remove from
 * Firefox profiles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Fiddler;
using ZalbeLio.Helpers;
using ZalbeLio.Components.Theming;

namespace ZentaVik.BrowserAnonymizer
{
  public class Anonymizer
  {
    /// <summary>
    /// Argument type for both OnUrlBlocked and OnUrlProcessed, so BlockedUrl holds the processed
    /// URL as well, in its original casing.
    /// </summary>
    public class UrlBlockedEventArgs
    {
      public string BlockedUrl { [Annotations.UsedImplicitly] get; internal set;}
    }

    public delegate void OnUrlBlockedDelegate(object sender, UrlBlockedEventArgs e);
    
    /// <summary>
    /// The {0} placeholder receives the HTML-encoded full URL in HandleBlockedSession.
    /// </summary>
    private const string MBlockText = "The URL {0} has been blocked by the ZentaVik 5 Privacy Control. " +
      "If you want to visit this site, please disable the Privacy Control within the settings.";

    /// <summary>
    /// The WinINet option codes for "settings changed" and "refresh", passed to InternetSetOption
    /// by ForceProxyRefresh.
    /// </summary>
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;

    private const int DefaultProxyPort = 8887;

    /// <summary>
    /// Holds URL, header, content and redirect rules together; each handler picks the kind it needs
    /// by filterType. The list itself is the lock object, and proxy callbacks read it from worker
    /// threads, so outside code that edits FilterList should lock it as well.
    /// </summary>
    private readonly List<BaseFilterRule> _mFilterList;
    private readonly List<string> _mExcludeList;

    /// <summary>
    /// When true, a Windows session end stops the proxy and restores the saved proxy settings.
    /// </summary>
    private bool _mAutoShutDown = true;
    /// <summary>
    /// Set by StartProtection; decides whether a blocked HTTPS request can get a readable block
    /// page.
    /// </summary>
    private bool _mDecryptSsl;
    private string _mNewAcceptLanguage;
    private string _mNewUserAgent;

    public Anonymizer()
    {
      // These CONFIG and preference values are process-wide FiddlerCore settings, so they apply to
      // every Anonymizer instance.
      CONFIG.oAcceptedClientHTTPSProtocols = SslProtocols.Ssl2 | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Default;
      CONFIG.oAcceptedServerHTTPSProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
      CONFIG.bMITM_HTTPS = true;
      CONFIG.IgnoreServerCertErrors = false;
      FiddlerApplication.Prefs.SetBoolPref("fiddler.network.streaming.ForgetStreamedData", true);
      FiddlerApplication.Prefs.SetBoolPref("fiddler.network.streaming.abortifclientaborts", true);

      // The handlers are attached to static FiddlerApplication events and stay attached for the
      // life of the object, whether or not protection is running.
      FiddlerApplication.OnNotification += FiddlerApplication_OnNotification;
      FiddlerApplication.BeforeRequest += FiddlerApplication_BeforeRequest;
      FiddlerApplication.ResponseHeadersAvailable += FiddlerApplication_ResponseHeadersAvailable;
      FiddlerApplication.BeforeResponse += FiddlerApplication_BeforeResponse;

      IsActive = false;

      _mFilterList = new List<BaseFilterRule>();
      _mExcludeList = new List<string>();
      
      SystemEvents.SessionEnded += SystemEvents_SessionEnded;
    }

    private void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
    {
      // Runs even when protection was never started; StopProtection copes with a null proxy
      // object.
      if (_mAutoShutDown) StopProtection();
    }

    public bool AutoShutdownOnSystemShutDown
    {
      get => _mAutoShutDown;
      set => _mAutoShutDown = value;
    }

    public List<BaseFilterRule> FilterList => _mFilterList;

    public string NewAcceptLanguage
    {
      get => _mNewAcceptLanguage;
      // The value must not be null, because it is trimmed. An empty string turns replacement off,
      // since HandleSessionHeaders skips empty values.
      set => _mNewAcceptLanguage = value.Trim();
    }

    public string NewUserAgent
    {
      get => _mNewUserAgent;
      // The value must not be null. The special value "EMPTY", in any case, makes
      // HandleSessionHeaders send an empty User-Agent.
      set => _mNewUserAgent = value.Trim();
    }

    public List<string> ExcludeList => _mExcludeList;

    public bool IsActive { get; private set; }

    private void FiddlerApplication_ResponseHeadersAvailable(Session oSession)
    {
      // Only responses whose MIME type contains "text" are buffered; all others keep streaming and
      // never reach the content filters.
      if (oSession.oResponse.MIMEType.Contains("text")) oSession.bBufferResponse = true;
    }

    private void FiddlerApplication_BeforeResponse(Session oSession)
    {
      if (oSession.bBufferResponse)
      {
        // Removes compression and chunking first, so the content regexes run on plain text rather
        // than on encoded bytes.
        oSession.utilDecodeResponse();
        lock (FilterList)
        {
          foreach (var filter in FilterList.Where(filter => filter.filterType == BaseFilterRule.FilterType.Content))
          {
            // Each content rule is a regex; every match in the body is replaced with nothing, in
            // list order.
            oSession.utilReplaceRegexInResponse(filter.Rule, string.Empty);
          }
        }
      }
    }

    private void FiddlerApplication_OnNotification(object sender, NotificationEventArgs e)
    {
      Debug.WriteLine(e.NotifyString);
    }
    public event OnUrlBlockedDelegate OnUrlBlocked;
    public event OnUrlBlockedDelegate OnUrlProcessed;

    public void LoadFilterRulesFromString(string[] aFilterArray)
    {
      // If the first line starts with "<", the whole input is treated as one XML document. An
      // empty array goes to the line branch and adds nothing.
      if (aFilterArray.Length != 0 && aFilterArray[0].StartsWith("<"))
      {
        var xtr = new XmlTextReader(new StringReader(string.Join("\r\n", aFilterArray)));
        try
        {
          // Each element named "ruleset", matched without regard to case, becomes a redirect rule
          // that reads its own data from the reader. A parse error ends the loop silently; rules
          // added before it are kept.
          while (xtr.Read())
          {
            if (xtr.Name.Equals("ruleset", StringComparison.CurrentCultureIgnoreCase))
            {
              var redRule = new SimpleRedirectRule(string.Empty);
              redRule.ReadRule(xtr);
              lock (FilterList)
              {
                FilterList.Add(redRule);
              }
            }
          }
        }
        catch
        {
        }
      }
      else
      {
        foreach (var line in aFilterArray)
        {
          var trimmedline = line.Trim();

          if (string.IsNullOrEmpty(trimmedline)) continue;

          // Lines starting with "!" or "[" are skipped as comments, except those starting with
          // "!!", which mark header rules.
          if ((trimmedline.StartsWith("!") || trimmedline.StartsWith("[")) &&
            !trimmedline.StartsWith("!!")) continue;

          if (trimmedline.Contains("#")) continue;

          bool isWhiteListFilter = false;
          bool mustMatchFullDomain = false;
          bool isIncludeFilter = true;
          BaseFilterRule.FilterType filterType = BaseFilterRule.FilterType.Url;

          // Turns wildcard syntax into a regex. "*" is converted last, so the "." it inserts is
          // not escaped again.
          trimmedline = trimmedline.Replace(".", "\\.");
          trimmedline = trimmedline.Replace("?", "\\?");
          trimmedline = trimmedline.Replace("+", "\\+");
          trimmedline = trimmedline.Replace("*", ".*");


          // Only the part before the first comma is kept when a line has both "||" and a comma.
          if (trimmedline.Contains("||") && trimmedline.Contains(","))
          {
            var parts = trimmedline.Split(',');
            trimmedline = parts[0];
          }

          // Prefixes are stripped in a fixed order ("!!", "==", "@@", "||", "~"), so a combined
          // prefix like "!!@@" must follow that order to be recognised in full.
          if (trimmedline.StartsWith("!!"))
          {
            filterType = BaseFilterRule.FilterType.Header;
            trimmedline = trimmedline.Substring(2);
          }

          if (trimmedline.StartsWith("=="))
          {
            filterType = BaseFilterRule.FilterType.Content;
            trimmedline = trimmedline.Substring(2);
          }


          if (trimmedline.StartsWith("@@"))
          {
            isWhiteListFilter = true;
            trimmedline = trimmedline.Substring(2);
          }

          if (trimmedline.StartsWith("||"))
          {
            mustMatchFullDomain = true;
            trimmedline = trimmedline.Substring(2);
          }

          if (trimmedline.StartsWith("~"))
          {
            isIncludeFilter = false;
            trimmedline = trimmedline.Substring(1);
          }

          // Options after "$" are dropped. This happens before "|" becomes "$" below, so the
          // anchors made there are not split off.
          if (trimmedline.Contains("$"))
          {
            string[] parts = trimmedline.Split('$');
            trimmedline = parts[0];
          }


          if (trimmedline.EndsWith(",")) trimmedline = trimmedline.Substring(0, trimmedline.Length - 1);
          if (trimmedline.EndsWith("^")) trimmedline = trimmedline.Substring(0, trimmedline.Length - 1);

          // Example: "||ads.example.com^$third-party" becomes "ads\.example\.com^$third-party"
          // after escaping. Stripping "||" sets full-domain matching, the "$" split leaves
          // "ads\.example\.com^", and the trailing "^" is cut, giving "ads\.example\.com".
          trimmedline = trimmedline.Replace("|", "$");
          trimmedline = trimmedline.Replace(",", "|");

          // An "@@" line yields an Allow rule and any other line a Permit rule; IsBlockedUri
          // treats a matching Permit rule as a block.
          var nFilter = new SimpleFilterRule(trimmedline)
          {
            filterPermission = isWhiteListFilter ?
                BaseFilterRule.FilterPermission.Allow : BaseFilterRule.FilterPermission.Permit,
            IsIncludeFilter = isIncludeFilter,
            MustMatchFullDomain = mustMatchFullDomain,
            filterType = filterType
          };
          lock (FilterList)
          {
            FilterList.Add(nFilter);
          }
        }
      }
    }
    public void LoadFilterRulesFromString(string aFilterString)
    {
      // Splitting on '\n' leaves any '\r' on each line, which the Trim in the line parser removes.
      LoadFilterRulesFromString(aFilterString.Split('\n'));
    }

    public void LoadFilterRulesFromFile(string aFileName)
    {
      // A missing file adds no rules and raises no error.
      if (File.Exists(aFileName)) LoadFilterRulesFromString(File.ReadAllLines(aFileName));
    }

    public void StartProtection(bool decyptSslConnections=false, string[] exceptionList=null)
    {
      // A second call while active does nothing, even with different arguments.
      if (!IsActive)
      {
        // Saves the current proxy registry values before FiddlerCore registers itself as the
        // system proxy, so StopProtection can put them back.
        BackupProxySettings();
        if (decyptSslConnections) CheckAndInstallSslCert();

        FiddlerApplication.Log.OnLogString += Log_OnLogString;
        FiddlerApplication.BeforeReturningError += FiddlerApplication_BeforeReturningError;

        FiddlerCoreStartupFlags startupFlags = FiddlerCoreStartupFlags.RegisterAsSystemProxy
          | FiddlerCoreStartupFlags.DecryptSSL | FiddlerCoreStartupFlags.ChainToUpstreamGateway 
          | FiddlerCoreStartupFlags.MonitorAllConnections | FiddlerCoreStartupFlags.HookUsingPACFile
          | FiddlerCoreStartupFlags.CaptureFTP;

        // DecryptSSL is removed unless decryption was requested; ChainToUpstreamGateway is always
        // removed.
        if (!decyptSslConnections) startupFlags &= ~FiddlerCoreStartupFlags.DecryptSSL;
        startupFlags &= ~FiddlerCoreStartupFlags.ChainToUpstreamGateway;

        if (exceptionList != null) CONFIG.sHostsThatBypassFiddler = string.Join(";", exceptionList);
        if (_mExcludeList != null)
          CONFIG.sHostsThatBypassFiddler = CONFIG.sHostsThatBypassFiddler +
          (exceptionList != null ? ";" : "") + string.Join(";", _mExcludeList.ToArray());

        CONFIG.sHostsThatBypassFiddler += ";localhost;127.0.0.1";


        FiddlerApplication.Startup(DefaultProxyPort, startupFlags);
        IsActive = true;
        // Recorded only after a successful startup, for HandleBlockedSession to read.
        _mDecryptSsl = decyptSslConnections;
      }
    }

    private void FiddlerApplication_BeforeReturningError(Session oSession)
    {
      oSession.utilSetResponseBody(oSession.GetResponseBodyAsString().
        Replace("Fiddler", "ZentaVik 5 Privacy Control").Trim());
    }

    private void Log_OnLogString(object sender, LogEventArgs e)
    {
      Debug.WriteLine(e.LogString);
    }

    public void StopProtection()
    {
      // Detaches the system proxy before shutdown, and drops the two handlers StartProtection
      // added so a later start does not add them twice.
      if (FiddlerApplication.oProxy != null) FiddlerApplication.oProxy.Detach();
      FiddlerApplication.Shutdown();
      FiddlerApplication.Log.OnLogString -= Log_OnLogString;
      FiddlerApplication.BeforeReturningError -= FiddlerApplication_BeforeReturningError;
      // Runs whether or not protection was active, so it also clears a leftover registration that
      // points at this proxy's port.
      RestoreProxySettings();
      IsActive = false;
    }

    /// <summary>
    /// Best effort: errors opening keys are logged, and copy errors in the Connections part are
    /// swallowed, so a partial backup can result.
    /// </summary>
    public void BackupProxySettings()
    {
      RegistryKey prefs = null,backup=null;
      try
      {
        prefs = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings",true);
        backup = Registry.CurrentUser.CreateSubKey(@"Software\ZentaVik\ProxyBackup");
      }
      catch (Exception e)
      {
        Debug.WriteLine("COULD NOT OPEN REGISTRY FOR BACKUP PROXY SETTINGS "+e.Message);
      }

      if (prefs != null && backup != null)
      {
        // Only values whose names start with "Proxy", in any case, are saved from Internet
        // Settings.
        var prefNames = prefs.GetValueNames();
        foreach (var name in prefNames)
          if (name.StartsWith("Proxy", StringComparison.InvariantCultureIgnoreCase))
            backup.SetValue(name, prefs.GetValue(name));
      }
      
      if (prefs!=null)prefs.Close();
      if (backup != null) backup.Close();

      try
      {
        prefs = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", true);
        backup = Registry.CurrentUser.CreateSubKey(@"Software\ZentaVik\ProxyBackup\Connections");
      }
      catch (Exception e)
      {
        Debug.WriteLine("COULD NOT OPEN REGISTRY FOR BACKUP PROXY SETTINGS " + e.Message);
      }

      try
      {

        if (prefs != null && backup != null)
        {
          var prefNames = prefs.GetValueNames();
          try
          {
            // Every value under Connections is copied as is.
            foreach (var name in prefNames) backup.SetValue(name, prefs.GetValue(name));
          }
          catch (Exception)
          {
          }
        }
      }
      catch (Exception)
      {

      }

      if (prefs != null) prefs.Close();
      if (backup != null) backup.Close(); 
    }

    /// <summary>
    /// Copies the saved values back, deletes the backup key, clears any ProxyServer value still
    /// naming this proxy, then tells WinINet to reload.
    /// </summary>
    public void RestoreProxySettings()
    {
      RegistryKey prefs = null, backup = null;
      try
      {
        prefs = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
        backup = Registry.CurrentUser.OpenSubKey(@"Software\ZentaVik\ProxyBackup", true);
      }
      catch (Exception e)
      {
        Debug.WriteLine("COULD NOT OPEN REGISTRY FOR RESTORE PROXY SETTINGS " + e.Message);
      }
      try
      {
        if (prefs != null && backup != null)
        {
          var prefNames = backup.GetValueNames();
          try
          {
            foreach (var name in prefNames) prefs.SetValue(name, backup.GetValue(name));
          }
          catch (Exception)
          {
          }
        }
      }
      catch (Exception)
      {
      }

      if (prefs != null) prefs.Close();
      if (backup != null) backup.Close();


      try
      {
        prefs = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", true);
        backup = Registry.CurrentUser.OpenSubKey(@"Software\ZentaVik\ProxyBackup\Connections", true);
      }
      catch (Exception e)
      {
        Debug.WriteLine("COULD NOT OPEN REGISTRY FOR RESTORE PROXY SETTINGS " + e.Message);
        prefs = null;
        backup = null;
      }


      // Unlike the first block, a SetValue failure here is not caught; it propagates and skips the
      // steps below.
      if (prefs != null && backup != null)
      {
        var prefNames = backup.GetValueNames();
        foreach (var name in prefNames) prefs.SetValue(name, backup.GetValue(name));
      }
      if (prefs != null) prefs.Close();
      if (backup != null) backup.Close();


      // The backup is deleted after restoring, so a second restore without a new backup only runs
      // the cleanup below.
      DismissProxyBackup();
      try
      {
        prefs = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
      }
      catch (Exception)
      {
        prefs = null;
      }

      if (prefs != null)
      {
        try
        {
          if (prefs.GetValue("ProxyServer", null) != null)
          {
            var pServer = prefs.GetValue("ProxyServer").ToString();
            if (pServer.Contains("127.0.0.1:" + DefaultProxyPort))
            {
              prefs.DeleteValue("ProxyServer");
              prefs.SetValue("ProxyEnable", 0);
            }
          }
        }
        catch(Exception e)
        {
          Debug.WriteLine("COULD NOT DELETE LOCAL PROXY "+e.Message);
        }
        prefs.Close();
      }
      ForceProxyRefresh();
    }

    private void DismissProxyBackup()
    {
      try
      {
        // The open is only an existence check; the key is closed before its tree is deleted.
        var prefs = Registry.CurrentUser.OpenSubKey(@"Software\ZentaVik\ProxyBackup", RegistryKeyPermissionCheck.ReadWriteSubTree);
        if (prefs != null)
        {
          prefs.Close();
          Registry.CurrentUser.DeleteSubKeyTree(@"Software\ZentaVik\ProxyBackup");
        }
      }
      catch (Exception e)
      {
        Debug.WriteLine("COULD NOT DismissProxyBackup " + e.Message);
      }
    }


    [DllImport("wininet.dll", EntryPoint = "InternetSetOption")]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    /// <summary>
    /// Notifies WinINet-based software that proxy settings changed. The result shows only whether
    /// the calls threw; the native return values are ignored.
    /// </summary>
    private bool ForceProxyRefresh()
    {
      try
      {
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
        return true;
      }
      catch (Exception e)
      {
        Debug.WriteLine("COULD NOT CALL ForceProxyRefresh: "+e.Message);
        return false;
      }
    }

    /// <summary>
    /// Checks only URL rules, in list order. The first matching Allow rule returns false at once,
    /// even after a Permit rule has matched. Otherwise any matching Permit rule makes the result
    /// true. Example: [Permit "ads", Allow "ads\.good"] on a URL matching both returns false.
    /// </summary>
    public bool IsBlockedUri(string aUriString)
    {
      var result = false;
      lock (FilterList)
      {
        foreach (var filter in FilterList)
        {
          if (filter.filterType != BaseFilterRule.FilterType.Url) continue;
          if (filter.UrlMatchesRule(aUriString))
          {
            if (!result && filter.filterPermission == BaseFilterRule.FilterPermission.Permit)
            {
              result = true;
            }
            if (filter.filterPermission == BaseFilterRule.FilterPermission.Allow)
            {
              return false;
            }
          }
        }
      }

      return result;
    }

    private void HandleSessionHeaders(Session aSession)
    {
      HTTPHeaderItem oldUserAgent = null;
      HTTPHeaderItem oldLanguage = null;
      var rheaders = new List<HTTPHeaderItem>();

      // Headers to remove are collected first and removed after the loop, since the header
      // collection is being enumerated here.
      foreach(HTTPHeaderItem header in aSession.oRequest.headers)
      {
        if (header.Name.Equals("Accept-Language",StringComparison.CurrentCultureIgnoreCase)) oldLanguage = header;
        if (header.Name.Equals("User-Agent", StringComparison.CurrentCultureIgnoreCase)) oldUserAgent = header;
        var forceAdd=false;
        var forceRemove=false;
        lock (FilterList)
        {
          foreach (var filter in FilterList)
          {
            if (filter.filterType != BaseFilterRule.FilterType.Header) continue;
            if (filter.HeaderMatchesRule(header))
            {
              // A header matched by any Allow rule is kept even if block rules also match it;
              // otherwise any matching rule queues it for removal.
              if (filter.filterPermission == BaseFilterRule.FilterPermission.Allow) forceAdd=true;
              else forceRemove = true;
            }
          }
        }

        if (forceAdd) rheaders.Remove(header);
        else if (forceRemove)
        {
          rheaders.Add(header);
        }
      }

      foreach (var toRem in rheaders)
      {
        aSession.oRequest.headers.Remove(toRem);
      }

      // Values are replaced only on headers already present; a missing Accept-Language or
      // User-Agent is not added.
      if (oldLanguage != null && !string.IsNullOrEmpty(_mNewAcceptLanguage)) oldLanguage.Value = _mNewAcceptLanguage;
      if (oldUserAgent != null && !string.IsNullOrEmpty(_mNewUserAgent))
        oldUserAgent.Value = _mNewUserAgent.Equals("EMPTY", StringComparison.InvariantCultureIgnoreCase) ?
          string.Empty : _mNewUserAgent;

    }

    private void HandleBlockedSession(Session aSession)
    {
      // A CONNECT tunnel cannot carry a normal HTTP response, so it is aborted.
      if (aSession.isTunnel)
      {
        aSession.Abort();
        return;
      }
      // A block page is only readable when the traffic is plain HTTP or decryption is on;
      // encrypted sessions without decryption are aborted.
      if (!aSession.isHTTPS || _mDecryptSsl)
      {
        // The URL is HTML-encoded so its characters cannot change the markup of the block page.
        var text = string.Format(MBlockText, WebUtility.HtmlEncode(aSession.fullUrl));
        aSession.utilCreateResponseAndBypassServer();
        aSession.responseCode = 200;
        aSession.oResponse["Content-Type"] = "text/html";
        aSession.utilSetResponseBody(text);        
      }
      else
      {
        aSession.Abort();
      }
    }

    private void FiddlerApplication_BeforeRequest(Session oSession)
    {
      // Header rules run first, for every request, blocked or not.
      HandleSessionHeaders(oSession);
      // Matching uses the lowercased URL, while listeners receive the original fullUrl.
      var fullUrl = oSession.fullUrl.ToLower();
      if (IsBlockedUri(fullUrl))
      {
        HandleBlockedSession(oSession);
        if (OnUrlBlocked != null)
        {
          // Each listener is started asynchronously with BeginInvoke and gets its own args object,
          // so a slow or failing listener does not hold up the proxy thread.
          var invList = OnUrlBlocked.GetInvocationList();
          foreach (var d in invList)
          {
            var eArgs = new UrlBlockedEventArgs
            {
              BlockedUrl = oSession.fullUrl
            };
            var delg = (OnUrlBlockedDelegate)d;
            delg.BeginInvoke(this, eArgs, null, null);
          }
        }
      }
      else
      {
        if (OnUrlProcessed != null)
        {
          var invList = OnUrlProcessed.GetInvocationList();
          foreach (var d in invList)
          {
            var eArgs = new UrlBlockedEventArgs
            {
              BlockedUrl = oSession.fullUrl
            };
            var delg = (OnUrlBlockedDelegate)d;
            delg.BeginInvoke(this, eArgs, null, null);
          }
        }
      }

      // Runs whatever the block result was, so a matching rewrite rule can still turn a blocked
      // session into a redirect.
      HandleRedirects(oSession);
    }

    private void HandleRedirects(Session oSession)
    {
      lock (FilterList)
      {
        foreach (var filter in FilterList)
        {
          string newUri;

          // Only the first rule whose DoUrlRewrite returns true applies; null entries are skipped.
          if (filter != null && filter.DoUrlRewrite(oSession, out newUri))
          {
              oSession.utilCreateResponseAndBypassServer();
            // A 302 with a Location header is sent straight back to the client without contacting
            // the server.
            oSession.responseCode = 302;
            oSession.oResponse.headers.Add("Location", newUri);
            break;
          }
        }
      }
    }

    public bool IsSslCertInstalled()
    {
      return Fiddler.CertMaker.rootCertExists()&& Fiddler.CertMaker.rootCertIsTrusted();
    }

    public bool CheckAndInstallSslCert()
    {
      // If the root is missing or untrusted, all generated certificates and the root are removed
      // first, so the new root and the certificates made from it belong together. The result
      // reports the state after this attempt.
      if (!Fiddler.CertMaker.rootCertExists() || !Fiddler.CertMaker.rootCertIsTrusted())
      {
        Fiddler.CertMaker.removeFiddlerGeneratedCerts(true);
        Fiddler.CertMaker.createRootCert();
        Fiddler.CertMaker.trustRootCert();
      }
      return Fiddler.CertMaker.rootCertExists() && Fiddler.CertMaker.rootCertIsTrusted();
    }

    public bool InstallFirefoxCertificate()
    {
      // Firefox keeps its own certificate store per profile, so the root is exported to a
      // temporary PEM file and imported into each profile with the bundled certutil.
      if (!IsFirefoxCertInstalled())
      {
        var profiles = GetFirefoxProfiles();
        var certFile = HelperFunctions.GetTempFile(".crt", false);
        SafeCertificate(certFile);
        foreach (var profile in profiles)
        {
          var result = HelperFunctions.ExecuteProcessAndGetResult(
            Path.Combine(Theming.DataPath, @"Tools\certutil.exe"),
            string.Format("-A -d \"{0}\" -i \"{1}\" -n \"ZentaVik 5 CA\" -t \"C,C,C\"", profile, certFile)
            , false);
          Debug.WriteLine(result);
        }
        try
        {
          File.Delete(certFile);
        }
        catch (Exception e)
        {
          Debug.WriteLine("COULD NOT DELETE CERTFILE " + e.Message);
        }
      }
      // Reports the state after the attempt, which is also checked per profile.
      return IsFirefoxCertInstalled();
    }

    public bool IsFirefoxCertInstalled()
    {
      var profiles = GetFirefoxProfiles();

      // Returns false as soon as one profile lacks the "ZentaVik 5 CA" nickname. With no profiles
      // at all it returns true.
      foreach (var profile in profiles)
      {
        var result = HelperFunctions.ExecuteProcessAndGetResult(
            Path.Combine(Theming.DataPath, @"Tools\certutil.exe"),
            string.Format("-d \"{0}\" -L", profile)
            , false);
        if (result.IndexOf("ZentaVik 5 CA", StringComparison.InvariantCultureIgnoreCase) == -1) return false;
      }

      return true;
    }

    public void RemoveFirefoxCert()
    {
      var profiles = GetFirefoxProfiles();

      foreach (var profile in profiles)
      {
        // Deletes the certificate by nickname in each profile; output and errors are ignored.
        HelperFunctions.ExecuteProcessAndGetResult(
           Path.Combine(Theming.DataPath, @"Tools\certutil.exe"),
           string.Format("-d \"{0}\" -D -n \"ZentaVik 5 CA\" -t \"C,C,C\"", profile)
           , false);
      }
    }

    public bool IsFirefoxProxySet()
    {
      var profiles = GetFirefoxProfiles();

      // True if any profile's prefs.js holds a network.proxy.type user setting. An unreadable file
      // counts as not set.
      foreach (var profile in profiles)
      {
        var prefFile = Path.Combine(profile, "prefs.js");
        if (File.Exists(prefFile))
        {
          string prefData;
          try
          {
            prefData = File.ReadAllText(prefFile);
          }
          catch (Exception e)
          {
            prefData = string.Empty;
            Debug.WriteLine("COULD NOT DETERMINE FFPROXY "+e.Message);
          }
          if (prefData.IndexOf("user_pref(\"network.proxy.type\"", StringComparison.InvariantCultureIgnoreCase) >= 0)
            return true;
        }
      }

      return false;
    }

    public void RemoveFirefoxProxy()
    {
      var profiles = GetFirefoxProfiles();

      foreach (var profile in profiles)
      {
        var prefFile = Path.Combine(profile, "prefs.js");
        if (File.Exists(prefFile))
        {
          try
          {
            var prefData = File.ReadAllText(prefFile);
            // Removes each network.proxy.type line, so the profile no longer carries its own proxy
            // type; a write failure is only logged.
            prefData = System.Text.RegularExpressions.Regex.Replace(prefData, "user_pref\\(\"network\\.proxy\\.type\", .*\\);", "");
            File.WriteAllText(prefFile, prefData);
          }
          catch(Exception e)
          {
            Debug.WriteLine("COULD NOT PATCH FF CONFIG FILE "+e.Message);
          }
        }
      }
    }

    public string[] GetFirefoxProfiles()
    {
      // Returns an empty array when the Firefox profile folder is missing, so callers loop zero
      // times. Every subfolder counts as a profile.
      var result = new string[] {};
      var profPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        @"Mozilla\Firefox\Profiles");
      if (Directory.Exists(profPath))
      {
        result = Directory.GetDirectories(profPath);
      }
      return result;
    }
    public void RemoveSslCert()
    {
      // Passing true removes the generated root too, then the Firefox copies are removed by
      // nickname.
      Fiddler.CertMaker.removeFiddlerGeneratedCerts(true);
      RemoveFirefoxCert();
    }

    public void SafeCertificate(string fileName)
    {
      // first let's check if we really have a valid cert
      if (!Fiddler.CertMaker.rootCertExists() || Fiddler.CertMaker.GetRootCertificate()==null)
        Fiddler.CertMaker.createRootCert();
      // Writes the root in PEM form: base64 of the DER export, wrapped into lines, between the
      // BEGIN and END markers. Nothing is written if no root exists after the creation attempt.
      if (Fiddler.CertMaker.GetRootCertificate() != null)
      {
        var resultBuilder = new StringBuilder();
        resultBuilder.AppendLine("-----BEGIN CERTIFICATE-----");
        resultBuilder.AppendLine(Convert.ToBase64String(Fiddler.CertMaker.GetRootCertificate().Export(X509ContentType.Cert),
          Base64FormattingOptions.InsertLineBreaks));
        resultBuilder.AppendLine("-----END CERTIFICATE-----");

        try
        {
          // Any existing file is replaced; a write failure is logged, not thrown, so
          // InstallFirefoxCertificate can still call certutil with a missing file.
          if (File.Exists(fileName)) File.Delete(fileName);
          File.WriteAllText(fileName,resultBuilder.ToString());
        }
        catch (Exception e)
        {
          Debug.WriteLine("COULD NOT SAFE CERTIFICATE "+e.Message);
        }
      }
    }
    
  }

}
