/*
 * Keeps the user's preferences as properties of one shared instance, which derives from a
 * registry-backed settings store created under the product name. Callers reach it only through the
 * static Settings property, which builds the instance on first use. ResetSettings restores
 * defaults, choosing some of them by Windows version and seeding the exception list from the
 * system's SMTP servers when no list is stored yet. A few properties carry their own logic: the
 * certificate id migrates an older stored value and generates a random id when empty, and the
 * exception list getter never returns null.
 */
namespace ZentaVik.General
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.Drawing;

    using ZentaVik.Communication;
    using ZentaVik.VPNServices;

    using ZalbeLio.Helpers;
    using ZalbeLio.Settings;

    #endregion

    /// <summary>
    ///   The settings holder.
    /// </summary>
    [Serializable]
    public class SettingsHolder : RegistrySettingsStorage
    {
        #region Static Fields

        /// <summary>
        ///   The _m settings.
        /// </summary>
        private static SettingsHolder _mSettings;

        #endregion

        #region Fields

        /// <summary>
        ///   The _m auth token.
        /// </summary>
        private string _mAuthToken;

        /// <summary>
        ///   The _m cid.
        /// </summary>
        private string _mCid;

        /// <summary>
        ///   The _m exception list.
        /// </summary>
        private List<string> _mExceptionList;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///   Initializes a new instance of the <see cref="SettingsHolder" /> class.
        /// </summary>
        private SettingsHolder()
            : base(Constants.ProductName)
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///   Gets Settings.
        /// </summary>
        public static SettingsHolder Settings
        {
            get
            {
                // Built lazily with the private constructor on first access, so every caller
                // shares one instance; the URL fields in Constants reach this during their own
                // static initialization.
                return _mSettings ?? (_mSettings = new SettingsHolder());
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///   The reset settings.
        /// </summary>
        public override void ResetSettings()
        {
            // The base reset runs first, so the assignments below are the values left in place
            // once this method returns.
            base.ResetSettings();

            MinimizeHintShownCount = 0;
            OverwriteSystemNs = true;
            FirstStart = true;
            
            Language = HelperFunctions.GetDefaultLanguage(Constants.AvailableLanguages);

            // TunFragment is kept below TapMtu; with these defaults the gap is 1500 - 1450 = 50.
            TapMtu = 1500;
            TunFragment = 1450;
            TapReinstalled = false;
            PreferTcp = false;

            Public_AutoConnect = false;
            Public_FallBackMode = false;
            Public_RandomPort = true;
            Public_OpenBrowserOnConnect = false;
            Public_GuiHandlesDisconnects = true;
            // A width and height of 0 with the window point at the origin are what a reset leaves
            // for the window geometry.
            Public_WindowW = 0;
            Public_WindowH = 0;
            Public_WindowP = new Point(0, 0);

            // A fresh list replaces any earlier one, so a reset never keeps old exceptions; it is
            // seeded below only when no ExceptionList value is already stored.
            ExceptionList = new List<string>();

            if (!SettingsValueExist("ExceptionList", false))
            {
                var smtpservers = HelperFunctions.GetSystemSmtpServers();

                foreach (var smtpserver in smtpservers)
                {
                    // Entries are lowercased and trimmed before the duplicate check, so "
                    // SMTP.Host.example " and "smtp.host.example" end up as the single entry
                    // "smtp.host.example".
                    var lower = smtpserver.ToLower().Trim();
                    if (!ExceptionList.Contains(lower))
                    {
                        ExceptionList.Add(lower);
                    }
                }
            }

            // DateTime.MinValue is earlier than any real time, so comparing it with the current
            // time always finds the last update prompt to be in the past.
            LastAskedToUpdate = DateTime.MinValue;

            // Three settings follow the same Windows check: on Vista or later the defaults are
            // FlushDns, leak protection on and Strict mode; on older systems they are None, off
            // and Soft.
            ConnectionLostHandling = HelperFunctions.IsWinVistaOrGreater() ? ConnectionLostOperation.FlushDns : ConnectionLostOperation.None;
            SecureConnect = HelperFunctions.IsWinVistaOrGreater();
            SecureConnectMode = HelperFunctions.IsWinVistaOrGreater() ? SecureConnectMode.Strict : SecureConnectMode.Soft;

            DisableIpV6 = false;

            // The proxy type and its authentication type both start at None, while the port gets
            // 8080 as its preset number.
            Proxy_Port = 8080;
            Proxy_Type = ProxyServerType.None;
            Proxy_HTTPAuth_Type = ProxyAuthType.None;

            BrowserProtection_OverrideLanguage = false; 
            BrowserProtection_RemoveUserAgent = false;
            BrowserProtection_InterceptSsl = false;
            // The default user agent is the literal text EMPTY, not an empty string, so a check
            // with string.IsNullOrEmpty sees a value here.
            BrowserProtection_NewUserAgent = "EMPTY";
            // A new empty list replaces any previously chosen block lists.
            BrowserProtection_BlockLists = new List<string>();

            TapFallbackMode = false;
            ForceGecko = false;

            JSLogLevel = 3;

            // ENC_ID becomes the string "-1"; the auth token, certificate id, proxy credentials
            // and URL, update URL, beta flag and login server are left as they were by this
            // method.
            ENC_ID = "-1";
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///   Gets or sets the auth token (encrypted).
        /// </summary>
        [NonExportable]
        public string ENC_AuthToken
        {
            // A plain pass-through to _mAuthToken; neither accessor encrypts or decrypts anything
            // itself.
            get
            {
                return _mAuthToken;
            }

            set
            {
                _mAuthToken = value;
            }
        }

        /// <summary>
        ///   Gets or sets the proxy password (encrypted).
        /// </summary>
        public string ENC_Proxy_Password { get; set; }

        /// <summary>
        ///   Id of the client certificate (encrypted)
        /// </summary>
        [NonExportable]
        [Global]
        public string ENC_CertID
        {
            get
            {
                // Migrates an older value: when CertID is stored and ENC_CertID is not, the old
                // value is copied into the field and CertID is deleted, so merely reading this
                // property can change what is stored.
                if (SettingsValueExist("CertID", false) && !SettingsValueExist("ENC_CertID", true))
                {
                    _mCid = GetSettingsValue("CertID", false).ToString();
                    DeleteSettingsValue("CertID", false);
                }

                if (string.IsNullOrEmpty(_mCid))
                {
                    // With no migrated or assigned id, a random 40-character id is created and
                    // kept in _mCid, so later reads on the same instance return that same id
                    // rather than a new one.
                    _mCid = HelperFunctions.RandomString(40);
                }

                return _mCid;
            }

            set
            {
                // A null or empty value assigned here is replaced by a new random id on the next
                // read.
                _mCid = value;
            }
        }

        /// <summary>
        ///   The ID of the client (encrypted)
        /// </summary>
        [NonExportable]
        public string ENC_ID { get; set; }

        /// <summary>
        ///   Gets or sets how often the tray balloon dialog has been shown to the user
        /// </summary>
        [NonExportable]
        public int MinimizeHintShownCount { get; set; }

        /// <summary>
        ///   Should DNS and WINS nameserver be overwritten on connect
        /// </summary>
        public bool OverwriteSystemNs { get; set; }

        /// <summary>
        ///   Should DNS leak protection be enabled
        /// </summary>
        public bool SecureConnect { get; set; }

        /// <summary>
        ///   Gets or sets <see cref = "SecureConnectMode" />
        /// </summary>
        public SecureConnectMode SecureConnectMode { get; set; }

        /// <summary>
        ///   Should IPv6 be disabled on the adapters.
        /// </summary>
        public bool DisableIpV6 { get; set; }

        /// <summary>
        ///   What type of proxy is being used
        /// </summary>
        public ProxyServerType Proxy_Type { get; set; }

        /// <summary>
        ///   What type of proxy authentication should be used
        /// </summary>
        public ProxyAuthType Proxy_HTTPAuth_Type { get; set; }

        /// <summary>
        ///   Proxy authentication username
        /// </summary>
        public string Proxy_Username { get; set; }

        /// <summary>
        ///   Gets or sets the port of the proxy
        /// </summary>
        public int Proxy_Port { get; set; }

        /// <summary>
        ///   Gets or sets the URL of the proxy server
        /// </summary>
        public string Proxy_URL { get; set; }

        /// <summary>
        ///   Gets or sets Mtu.
        /// </summary>
        public int TapMtu { get; set; }

        /// <summary>
        ///   Gets or sets TunFragment.
        /// </summary>
        public int TunFragment { get; set; }

        /// <summary>
        ///   Gets or sets a value indicating whether to force usage of gecko in any situation.
        /// </summary>
        public bool ForceGecko { get; set; }

        /// <summary>
        ///   Operation to be performed on connection loss
        /// </summary>
        public ConnectionLostOperation ConnectionLostHandling { get; set; }

        /// <summary>
        ///   The language being used
        /// </summary>
        [IgnoreChanges]
        public string Language { get; set; }

        /// <summary>
        ///   Should the last connection be resumed on advertised start
        /// </summary>
        public bool Public_AutoConnect { get; set; }

        /// <summary>
        ///   Should use fallback mode on connect
        /// </summary>
        public bool Public_FallBackMode { get; set; }

        /// <summary>
        ///   Should the port be randomly choosen
        /// </summary>
        public bool Public_RandomPort { get; set; }

        /// <summary>
        ///   Should the browser be opened on connect
        /// </summary>
        public bool Public_OpenBrowserOnConnect { get; set; }

        /// <summary>
        ///   Should the GUI handle disconnects
        /// </summary>
        [IgnoreChanges]
        [NonExportable]
        public bool Public_GuiHandlesDisconnects { get; set; }

        /// <summary>
        ///   Gets or sets WindowW.
        /// </summary>
        [IgnoreChanges]
        public int Public_WindowW { get; set; }

        /// <summary>
        ///   Gets or sets WindowH.
        /// </summary>
        [IgnoreChanges]
        public int Public_WindowH { get; set; }

        /// <summary>
        ///   Gets or sets position of the window
        /// </summary>
        [IgnoreChanges]
        public Point Public_WindowP { get; set; }

        /// <summary>
        ///   list of proxy server to be excluded from vpn tunnel
        /// </summary>
        [Large]
        public List<string> ExceptionList
        {
            get
            {
                // Creates an empty list on demand, so the getter never returns null, even after
                // the setter was given null.
                return _mExceptionList ?? (_mExceptionList = new List<string>());
            }

            set
            {
                _mExceptionList = value;
            }
        }

        /// <summary>
        ///   Is this the first start
        /// </summary>
        [NonExportable]
        public bool FirstStart { get; set; }

        /// <summary>
        ///   Gets or sets a value indicating whether Browser Protection - Override Language
        /// </summary>
        public bool BrowserProtection_OverrideLanguage { get; set; }

        /// <summary>
        ///   Gets or sets a value indicating whether Browser Protection - Remove User Agent
        /// </summary>
        public bool BrowserProtection_RemoveUserAgent { get; set; }

        /// <summary>
        ///   Gets or sets Browser Protection - New User Agent to use
        /// </summary>
        public string BrowserProtection_NewUserAgent { get; set; }

        /// <summary>
        ///   Gets or sets a value indicating whether Browser Protection - SSL Interception
        /// </summary>
        public bool BrowserProtection_InterceptSsl { get; set; }

        /// <summary>
        ///   Gets or sets Browser Protection - List of Blocklist to be used
        /// </summary>
        public List<string> BrowserProtection_BlockLists { get; set; }

        /// <summary>
        ///   Gets or sets the url of the update.
        /// </summary>
        [NonExportable]
        public string UpdateUrl { get; set; }

        /// <summary>
        ///   Gets or sets a value indicating whether to install beta versions.
        /// </summary>
        [IgnoreChanges]
        public bool InstallBetaVersions { get; set; }

        /// <summary>
        ///   Gets or sets a value indicating whether the tap driver has been reinstalled.
        /// </summary>
        [NonStoreable]
        [NonExportable]
        public bool TapReinstalled { get; set; }

        /// <summary>
        /// Gets or sets the Last time the user was asked to update.
        /// </summary>
        [NonStoreable]
        public DateTime LastAskedToUpdate { get; set; }

        /// <summary>
        /// Login Server
        /// </summary>
        [NonExportable]
        public string LoginServer { get; set; }

        /// <summary>
        ///   Should we try to connect via tap fallback mode
        /// </summary>
        public bool TapFallbackMode { get; set; }

        /// <summary>
        /// Should prefer TCP protocol
        /// </summary>
        public bool PreferTcp { get; set; }

        /// <summary>
        /// Log level to use for Gecko debug log
        /// </summary>
        public int JSLogLevel { get; set; }
        #endregion
    }

    #region Attribs

    /// <summary>
    ///   The public attribute.
    /// </summary>
    public class Public : Attribute
    {
    }

    #endregion
}
