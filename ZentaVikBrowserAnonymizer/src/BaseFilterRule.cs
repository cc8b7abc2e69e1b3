using Fiddler;

namespace ZentaVik.BrowserAnonymizer {
    /// <summary>
    /// Base class for all filter rules.
    /// </summary>
    public abstract class BaseFilterRule {

        /// <summary>
        /// Defines possible permission types for the url, header and content filter.
        /// </summary>
        public enum FilterPermission {
            Permit = 0,
            Allow = 1
        };

        /// <summary>
        /// Defines possible filter types.
        /// </summary>
        public enum FilterType {
            /// <summary>
            /// Declares the filter as a url filter.
            /// </summary>
            Url = 0,

            /// <summary>
            /// Declares the filter as a header filter.
            /// </summary>
            Header = 1,

            /// <summary>
            /// Declares the filter as a content filter.
            /// </summary>
            Content = 2
        };

        /// <summary>
        /// The complete filter rule of this class.
        /// </summary>
        public string Rule { get; internal set; }

        /// <summary>
        /// When this value is set to true, the base shema of te url, header or contect 
        /// must match the base shema of this rule. Forex. when this rule is http:/.*some\.(|org|net|com)
        /// and this member is true, http://www.nosomeurl.com will not match, because no is not in the shema
        /// of this rule.
        /// </summary>
        public bool MustMatchFullDomain { get; internal set; }

        /// <summary>
        /// When this member is true, this filter will be used to identify urls, headers
        /// or content that will be allowed or permitted. When this member is false vice versa.
        /// </summary>
        public bool IsIncludeFilter { get; internal set; }

        /// <summary>
        /// The permission of the filter based on the filter type (FilterType)
        /// </summary>
        public FilterPermission filterPermission { get; internal set; }

        /// <summary>
        /// The filtertype of this filter object. Defines whether content, url or header is registed. 
        /// </summary>
        public FilterType filterType { get; internal set; }

        /// <summary>
        /// Parses a rule string. Implementation will depend on the type of the rule.
        /// </summary>
        /// <param name="ruleString">The string to parse.</param>
        /// <returns>True if successful, false if not.</returns>
        protected abstract bool ParseRule(string ruleString);

        /// <summary>
        /// Matches a uri string against a filter rule.
        /// </summary>
        /// <param name="aUriToMatch">The uri to check.</param>
        /// <returns>True if matches, false if not.</returns>
        public abstract bool UrlMatchesRule(string aUriToMatch);

        /// <summary>
        /// Tries to rewrite the given session into a new solution based on the filter.
        /// </summary>
        /// <param name="aSesssion">The session to rewrite</param>
        /// <param name="aUriToRedirectTo">The new uri.</param>
        /// <returns>True if the uri was rewritten, else false.</returns>
        public abstract bool DoUrlRewrite(Session aSesssion, out string aUriToRedirectTo);

        /// <summary>
        /// Checks whether the rule matches the header.
        /// </summary>
        /// <param name="aHeaderToMatch">The header.</param>
        /// <returns>true if the header matches, false if not.</returns>
        public abstract bool HeaderMatchesRule(HTTPHeaderItem aHeaderToMatch);

        /// <summary>
        /// Processes website content an modifies it based on the filter rule.
        /// </summary>
        public abstract string ProcessWebsiteContent(string aWebSiteContent);

        /// <summary>
        /// Creates a new instance of the BaseFilterRule class.
        /// </summary>
        /// <param name="ruleString">The rule to handle.</param>
        protected BaseFilterRule(string ruleString) {

            this.MustMatchFullDomain = false;
            this.IsIncludeFilter = true;
            this.filterPermission = FilterPermission.Permit;
            this.filterType = FilterType.Url;

            this.Rule = ruleString;
            this.ParseRule(ruleString);
        }

    }

}
