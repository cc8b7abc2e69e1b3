/*
 * Compiles the rule string into a regex and tests urls and headers against it; rewriting and
 * content processing leave input unchanged. The base constructor calls ParseRule, and since the
 * regex field has no initializer, the regex it sets survives construction, while an invalid
 * pattern leaves it null so every match returns false. With MustMatchFullDomain set, a url must
 * first share host and port with the rule read as a url.
 */
using Fiddler;

namespace ZentaVik.BrowserAnonymizer {
    public class SimpleFilterRule : BaseFilterRule {

        private System.Text.RegularExpressions.Regex _mMatchRegEx;

        public SimpleFilterRule(string ruleString)
            : base(ruleString) {


        }

        #region BaseFilterRule

        protected override bool ParseRule(string ruleString) {

            try {

                this._mMatchRegEx = new System.Text.RegularExpressions.Regex(
                    ruleString, System.Text.RegularExpressions.RegexOptions.Compiled);

            } catch {

                return false;
            }

            return true;
        }

        public override bool UrlMatchesRule(string aUriToMatch) {

            if (this.MustMatchFullDomain) {

                System.Uri matchUri, ruleUri;
                string ruleUrl = this.Rule;

                //reverse regex ...

                ruleUrl = ruleUrl.Replace("\\.", ".");
                ruleUrl = ruleUrl.Replace("\\?", "?");
                ruleUrl = ruleUrl.Replace("\\+", "+");

                // Without a scheme, absolute Uri creation fails; http also makes the default port
                // 80 on both sides.
                if (!ruleUrl.Contains("://"))
                    ruleUrl = "http://" + ruleUrl;

                if (!aUriToMatch.Contains("://"))
                    aUriToMatch = "http://" + aUriToMatch;

                if (System.Uri.TryCreate(aUriToMatch, System.UriKind.Absolute, out matchUri) &&
                    System.Uri.TryCreate(ruleUrl, System.UriKind.Absolute, out ruleUri)) {

                    if (!matchUri.Host.Equals(ruleUri.Host, System.StringComparison.InvariantCultureIgnoreCase) ||
                        !matchUri.Port.Equals(ruleUri.Port)) {

                        return false;
                    }
                } else
                    return false;
            }

            if (this._mMatchRegEx != null && this._mMatchRegEx.IsMatch(aUriToMatch)) {
                return this.IsIncludeFilter;
            } else {
                // A non-matching url passes an exclude filter, but never when the regex is null.
                return this._mMatchRegEx != null && !this.IsIncludeFilter;
            }
        }

        public override bool DoUrlRewrite(Session aSesssion, out string aUriToRedirectTo) {
            aUriToRedirectTo = string.Empty;
            return false;
        }

        public override bool HeaderMatchesRule(HTTPHeaderItem aHeaderToMatch) {

            // Unlike url matching, this ignores IsIncludeFilter.
            if (this._mMatchRegEx != null)
                return this._mMatchRegEx.IsMatch(aHeaderToMatch.ToString());
            else
                return false;

        }

        public override string ProcessWebsiteContent(string aWebSiteContent) {
            return aWebSiteContent;
        }

        #endregion

    }
}
