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

                System.Uri u1, u2;
                string Uri2 = this.Rule;

                //reverse regex ...

                Uri2 = Uri2.Replace("\\.", ".");
                Uri2 = Uri2.Replace("\\?", "?");
                Uri2 = Uri2.Replace("\\+", "+");

                if (!Uri2.Contains("://"))
                    Uri2 = "http://" + Uri2;

                if (!aUriToMatch.Contains("://"))
                    aUriToMatch = "http://" + aUriToMatch;

                if (System.Uri.TryCreate(aUriToMatch, System.UriKind.Absolute, out u1) &&
                    System.Uri.TryCreate(Uri2, System.UriKind.Absolute, out u2)) {

                    if (!u1.Host.Equals(u2.Host, System.StringComparison.InvariantCultureIgnoreCase) ||
                        !u1.Port.Equals(u2.Port)) {

                        return false;
                    }
                } else
                    return false;
            }

            if (this._mMatchRegEx != null && this._mMatchRegEx.IsMatch(aUriToMatch)) {
                return this.IsIncludeFilter;
            } else {
                return this._mMatchRegEx != null && !this.IsIncludeFilter;
            }
        }

        public override bool DoUrlRewrite(Session aSesssion, out string aUriToRedirectTo) {
            aUriToRedirectTo = string.Empty;
            return false;
        }

        public override bool HeaderMatchesRule(HTTPHeaderItem aHeaderToMatch) {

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
