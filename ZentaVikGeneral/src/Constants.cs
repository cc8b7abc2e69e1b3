namespace ZentaVik.General
{
    using System;
    using System.IO;

    using Microsoft.Win32;

    using ZalbeLio.Helpers;
    using ZalbeLio.Components.Theming;

    using Properties;

    #region Type: Constants

    /// <summary>
    ///   Some things
    /// </summary>
    public static class Constants
    {
        #region Constants

        /// <summary>
        ///   min Tap Version
        /// </summary>
        public const string MinTapVersion = "9.0.0.9";

        /// <summary>
        ///   default login server
        /// </summary>
        public const string DefaultLoginServer = "rest.vpn-service.example";

        #endregion

        #region Static Fields

        /// <summary>
        ///   The openvpn binary path.
        /// </summary>
        public static string OpenVpnBinPath
        {
            get
            {
                // Rebuilt on every read from the helper's data path plus an OpenVPN subfolder;
                // nothing is cached here.
                return Path.Combine(Theming.DataPath, "OpenVPN");
            }
        }

        /// <summary>
        ///   The user data path.
        /// </summary>
        public static string UserDataPath
        {
            get
            {
                // Keyed by ProductName, so the folder follows whatever product name the
                // application settings supply.
                return HelperFunctions.GetUserDataAppPath(ProductName, true);
            }
        }

        /// <summary>
        ///   The product name.
        /// </summary>
        public static readonly string ProductName = Settings.Default.ProductName;

        /// <summary>
        ///   The product name long.
        /// </summary>
        public static readonly string ProductNameLong = Settings.Default.ProductNameLong;

        /// <summary>
        ///   The theme name.
        /// </summary>
        public static readonly string ThemeName = Settings.Default.ThemeName;

        /// <summary>
        ///   The registry path.
        /// </summary>
        public static readonly string RegPath = "SOFTWARE\\" + ProductName + "\\";

        /// <summary>
        ///   The available languages.
        /// </summary>
        public static readonly string[] AvailableLanguages = 
            {
                "en", 
                "de", 
                "fr", 
                "it", 
                "es", 
                "ro", 
                "pl", 
                "ru"
            };

        /// <summary>
        ///   The web url.
        /// </summary>
        public static readonly string WebUrl = string.IsNullOrEmpty(SettingsHolder.Settings.LoginServer)
                                                   ? DefaultLoginServer + "/cg/gui/"
                                                   : SettingsHolder.Settings.LoginServer + "/cg/gui/";

        /// <summary>
        ///   The web url base.
        /// </summary>
        public static readonly string WebUrlBase = "https://" + WebUrl;

        /// <summary>
        ///   The apiurl.
        /// </summary>
        public static readonly string Apiurl = string.IsNullOrEmpty(SettingsHolder.Settings.LoginServer)
                                                   ? DefaultLoginServer + "/"
                                                   : SettingsHolder.Settings.LoginServer + "/";

        /// <summary>
        ///   The api url base.
        /// </summary>
        public static readonly string ApiurlBase = "https://" + Apiurl;

        /// <summary>
        ///   The api url certificate signing request.
        /// </summary>
        public static readonly string ApiurlCertificateSigningRequest = ApiurlBase + "cg/certificate/";

        /// <summary>
        ///   The api url ca certificate hash.
        /// </summary>
        public static readonly string ApiurlCaCertificateHash = ApiurlCertificateSigningRequest + "cahash/";

        /// <summary>
        ///   The api url ca certificate download.
        /// </summary>
        public static readonly string ApiurlCaCertificateDownload = ApiurlCertificateSigningRequest + "ca/";

        /// <summary>
        ///   The api url log upload.
        /// </summary>
        public static readonly string ApiurlLogUpload = ApiurlBase + "cg/debuglog/";

        /// <summary>
        ///   The api url block lists.
        /// </summary>
        public static readonly string ApiurlBlockLists = ApiurlBase + "cg/blocklists/";

        /// <summary>
        ///   The api url user infos.
        /// </summary>
        public static readonly string ApiurlUserInfos = ApiurlBase + "cg/users/me/";

        /// <summary>
        ///   The api url links.
        /// </summary>
        public static readonly string ApiurlLinks = ApiurlBase + "cg/links/";

        #endregion

        #region Properties

        /// <summary>
        ///   Gets AffiliateId.
        /// </summary>
        public static string AffiliateId
        {
            get
            {
                // Opens the product's key under HKEY_LOCAL_MACHINE read-only on every access; a
                // missing key gives null, and the property then falls back to the empty string set
                // just below.
                var key = Registry.LocalMachine.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadSubTree);
                var affiliateId = string.Empty;
                if (key != null)
                {
                    // A missing AffiliateID value also yields the empty-string default, so callers
                    // get an empty string rather than null when nothing is registered; a stored
                    // value of any type is turned into text with ToString.
                    affiliateId = key.GetValue("AffiliateID", string.Empty).ToString();
                    // The key handle is released right after the single read, because the next
                    // access opens a new one.
                    key.Close();
                }

                return affiliateId;
            }
        }

        #endregion
    }

    #endregion
}
