using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

using Fiddler;
using System.IO;

namespace ZentaVik.BrowserAnonymizer {

    /// <summary>
    /// This class implements a redirect url function. Urls of matching domains are rewritten
    /// by the replacement rules read from the ruleset.
    /// </summary>
    public class SimpleRedirectRule : BaseFilterRule {

        private class DomainMatch {

            private readonly Regex _regex;

            /// <summary>
            /// Creates a new instance of the DomainMatch class.
            /// </summary>
            /// <param name="aDomainToMatch">The domain to check.</param>
            public DomainMatch(string aDomainToMatch) {
                this._regex = new Regex(aDomainToMatch, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }

            /// <summary>
            /// Checks whether the stream matches the domain.
            /// </summary>
            /// <param name="aUriToQuery">The stream to check against the domain.</param>
            public bool IsMatch(string aUriToQuery) {
                return this._regex.IsMatch(aUriToQuery);
            }
        }

        private class RedirectReplace {

            private Regex _regex;
            public string ToUri;

            public string FromUri {
                set {
                    this._regex = new Regex(value, RegexOptions.IgnoreCase);
                }
            }

            /// <summary>
            /// Does a replacement on the given url.
            /// </summary>
            /// <param name="aUriToReplace">The uri to check.</param>
            /// <returns>The processed stream.</returns>
            public string DoReplace(string aUriToReplace) {
                return this._regex.Replace(aUriToReplace, this.ToUri);
            }

        }

        /// <summary>
        /// Holds domain matches for the rule.
        /// </summary>
        private readonly List<SimpleRedirectRule.DomainMatch> _domainMatchList = new List<DomainMatch>();

        private readonly List<RedirectReplace> _uriReplaces = new List<RedirectReplace>();

        /// <summary>
        /// Creates a new instance of the SimpleRedirectRule class.
        /// </summary>
        public SimpleRedirectRule(string ruleString)
            : base(ruleString) {
                }

        public bool ReadRule(XmlTextReader aRule) {

            while(aRule.Read()) {

                if (aRule.NodeType == XmlNodeType.EndElement && aRule.Name.Equals("ruleset", StringComparison.CurrentCultureIgnoreCase))
                {
                    break;
                }

                switch (aRule.Name.ToLower().Trim()) {

                    case "target":
                        {
                            string hostAttribute = aRule.GetAttribute("host");

                            if (!String.IsNullOrEmpty(hostAttribute)) {

                                hostAttribute = hostAttribute.Replace(".", "\\.");
                                hostAttribute = hostAttribute.Replace("?", "\\?");
                                hostAttribute = hostAttribute.Replace("*", ".*");

                                this._domainMatchList.Add(new SimpleRedirectRule.DomainMatch(hostAttribute));
                            }
                        }
                        break;
                    case "rule":
                        {

                            string from = aRule.GetAttribute("from");
                            string to = aRule.GetAttribute("to");

                            if (!String.IsNullOrEmpty(from) &&
                                !String.IsNullOrEmpty(to)) {
                                RedirectReplace replace = new RedirectReplace() { FromUri = from, ToUri = to };
                                this._uriReplaces.Add(replace);
                            }
                        }
                        break;
                }
            }

            return true;
        }

        protected override bool ParseRule(string ruleString) {

            if (!String.IsNullOrEmpty(ruleString)) {
                try {

                    System.Xml.XmlTextReader reader =
                        new System.Xml.XmlTextReader(new StringReader(ruleString));
                    reader.XmlResolver = null;

                    return this.ReadRule(reader);
                } catch {
                    return false;
                }
            } else
                return true;
        }

        public override bool UrlMatchesRule(string aUriToMatch) {
            return false;
        }

        /// <summary>
        /// Returns the real uri based on the session object with help of the Fiddler.Session.FullUrl
        /// member variable.
        /// </summary>
        /// <param name="aSession">The session </param>
        /// <returns>An Uri instance or null if creation failed.</returns>
        private Uri GetRealUri(Session aSession) {

            Uri realUri;
            if (System.Uri.TryCreate(aSession.fullUrl, System.UriKind.Absolute, out realUri)) {

                if (realUri.Port == 443 && aSession.isTunnel)
                    System.Uri.TryCreate(aSession.fullUrl.Replace(Uri.UriSchemeHttp, Uri.UriSchemeHttps), 
                        System.UriKind.Absolute, out realUri);
            }

            return realUri;
        }

        /// <summary>
        /// Returns the scheme, host and path of the uri as a string.
        /// </summary>
        /// <param name="aUri">The uri instance.</param>
        /// <returns>A string.</returns>
        private string GetUriAsString(Uri aUri) {
            return string.Format("{0}://{1}{2}", aUri.Scheme, aUri.Host, aUri.AbsolutePath);
        }

        public override bool DoUrlRewrite(Session aSession, out string aUriToRedirectTo) {

            aUriToRedirectTo = string.Empty;

            if (aSession.isTunnel)
                return false;

            try {

                Uri realUri = this.GetRealUri(aSession);

                if (realUri != null) {

                    foreach(DomainMatch dm in this._domainMatchList) {

                        string uriString = this.GetUriAsString(realUri);

                        if (dm.IsMatch(uriString)) {

                            //set the url to redirect as this is always the parameter.
                            aUriToRedirectTo = uriString;

                            //do the search and replace ...
                            foreach (RedirectReplace rr in this._uriReplaces)
                                aUriToRedirectTo = rr.DoReplace(aUriToRedirectTo);

                            return !aUriToRedirectTo.Equals(uriString, StringComparison.CurrentCultureIgnoreCase);
                        }
                    }
                }
            } catch {
                return false;
            }

            return false;
        }

        public override bool HeaderMatchesRule(HTTPHeaderItem aHeaderToMatch) {
            return false;
        }

        public override string ProcessWebsiteContent(string aWebSiteContent) {
            return aWebSiteContent;
        }
    }
}
