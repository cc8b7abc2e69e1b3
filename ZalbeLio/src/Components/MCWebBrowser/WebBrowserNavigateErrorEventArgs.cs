/*
 * Holds four values for one failed navigation; the constructor fills them through the public
 * setters, and any holder of the instance may read or overwrite them afterwards.
 */
using System;

namespace ZalbeLio.Components.MCWebBrowser
{
    public class WebBrowserNavigateErrorEventArgs : EventArgs
    {

        private string _url;
        private string _frame;
        private Int32 _statusCode;
        private bool _cancel;

        /// <summary>
        /// Nothing is checked here, so null strings and any status code, including zero or
        /// negatives, are stored as given.
        /// </summary>
        public WebBrowserNavigateErrorEventArgs(string url, string frame, Int32 statusCode, bool cancel)
        {
            Url = url;
            Frame = frame;
            StatusCode = statusCode;
            Cancel = cancel;
        }

        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        public string Frame
        {
            get { return _frame; }
            set { _frame = value; }
        }

        public Int32 StatusCode
        {
            get { return _statusCode; }
            set { _statusCode = value; }
        }

        /// <summary>
        /// Because this is a mutable reference object, the last value any holder assigns is what
        /// every other holder later reads.
        /// </summary>
        public bool Cancel
        {
            get { return _cancel; }
            set { _cancel = value; }
        }
    }
}
