// Stand-in for the Microsoft.Web.WebView2 package off Windows: it fetches pages, shows their text
// and runs no JavaScript; the Page* calls act for the page.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Status = Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2() { ResizeRedraw = true; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        /// <summary>
        /// Unlike the real control, which creates its CoreWebView2 asynchronously with the
        /// environment passed in, this one ignores the environment and returns a task that has
        /// already completed.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        // Shows Text, the text of the page held.
        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.Gainsboro,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2Environment
    {
        // No loader DLL is used off Windows.
        public static void SetLoaderDllFolderPath(string folderPath) { }

        // Completes after its caller has returned to the message loop, as the real one does.
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            await Task.Yield();
            string runtime = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(runtime) && !Directory.Exists(runtime))
                throw new WebView2RuntimeNotFoundException("No WebView2 runtime in " + runtime);
            Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment();
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// The user agent here is a fixed string, not the browser's own, and the four switches
        /// below are only stored and change nothing.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Edg/131.0.0.0";
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    /// <summary>
    /// Only a few of the real enum's members are here, so their numeric values differ from the
    /// package's.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolved, CannotConnect, Timeout, ConnectionAborted, OperationCanceled }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public Status WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly object message;

        internal CoreWebView2WebMessageReceivedEventArgs(object message) { this.message = message; }

        public string TryGetWebMessageAsString()
        {
            string text = message as string;
            if (text == null) throw new ArgumentException("Not a string.");
            return text;
        }
    }

    public class CoreWebView2
    {
        readonly Control view;
        int latest;

        internal CoreWebView2(Control view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The script is never run and an empty string comes back, where the real method returns an
        /// id for the added script.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Task.FromResult("");
        }

        public void Navigate(string uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.UserAgent = Settings.UserAgent;
            int id = ++latest;
            Source = uri;
            ThreadPool.QueueUserWorkItem(delegate
            {
                HttpWebResponse response = null;
                Status error = Status.Unknown;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException e) { response = e.Response as HttpWebResponse; error = ErrorOf(e.Status); }
                if (response == null) { Post(() => Complete(id, null, 0, error)); return; }
                using (response)
                {
                    int status = (int)response.StatusCode;
                    string html = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    Post(() => Complete(id, html, status, error));
                }
            });
        }

        public void NavigateToString(string htmlContent)
        {
            int id = ++latest;
            Source = "about:blank";
            Post(() => Complete(id, htmlContent, 200, Status.Unknown));
        }

        // What a page does: it opens a window (Handled is returned, no popup is made), posts a web
        // message, or enters or leaves full screen.
        public bool PageOpensWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return e.Handled;
        }

        public void PagePostsMessage(object message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }

        public void PageSetsFullScreen(bool on)
        {
            if (on == ContainsFullScreenElement) return;
            ContainsFullScreenElement = on;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }

        static Status ErrorOf(WebExceptionStatus status)
        {
            return status == WebExceptionStatus.NameResolutionFailure ? Status.HostNameNotResolved
                : status == WebExceptionStatus.ConnectFailure ? Status.CannotConnect
                : status == WebExceptionStatus.Timeout ? Status.Timeout
                : status == WebExceptionStatus.ConnectionClosed ? Status.ConnectionAborted : Status.Unknown;
        }

        // Events are raised on the UI thread; a closed window gets none.
        void Post(Action action)
        {
            try { view.BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        // A navigation overtaken by a newer one is reported cancelled and its page is not shown.
        void Complete(int id, string html, int status, Status error)
        {
            var e = new CoreWebView2NavigationCompletedEventArgs();
            if (id != latest) e.WebErrorStatus = Status.OperationCanceled;
            else
            {
                e.HttpStatusCode = status;
                e.WebErrorStatus = error;
                e.IsSuccess = status >= 200 && status < 400;
                if (html != null) Show(html);
            }
            NavigationCompleted?.Invoke(this, e);
        }

        void Show(string html)
        {
            const RegexOptions options = RegexOptions.Singleline | RegexOptions.IgnoreCase;
            string title = WebUtility.HtmlDecode(Regex.Match(html, "<title[^>]*>(.*?)</title>", options).Groups[1].Value).Trim();
            string text = Regex.Replace(html, @"<(head|script|style)\b.*?</\1\s*>|<[^>]*>", "\n", options);
            view.Text = Regex.Replace(WebUtility.HtmlDecode(text), @"\s*\n\s*", "\n").Trim();
            view.Invalidate();
            if (title == DocumentTitle) return;
            DocumentTitle = title;
            DocumentTitleChanged?.Invoke(this, null);
        }
    }
}
