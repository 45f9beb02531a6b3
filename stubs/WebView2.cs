// Stand-in du contrôle WebView2 et de son runtime Microsoft Edge, qui ne tournent pas sous Mono : pas de moteur web ni de scripts.
// La page est chargée par une vraie requête HTTP et montrée en texte ; la ligne du bas joue les scripts de la page.
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label page = new() { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = Color.White };
        private readonly TextBox line = new() { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(page);
            Controls.Add(line);
            line.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                Submit(line.Text);
                line.Clear();
            };
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        /// <summary>
        /// Completes at once and ignores the environment, whereas the real control starts a browser
        /// process before its task finishes.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        /// <summary>Ligne de la page : un JSON est posté comme par window.chrome.webview.postMessage, le reste est un lien suivi.</summary>
        public void Submit(string text)
        {
            if (CoreWebView2 == null || string.IsNullOrWhiteSpace(text)) return;
            if (text.TrimStart().StartsWith("{")) CoreWebView2.Post(text);
            else if (Uri.TryCreate(new Uri(CoreWebView2.Source), text.Trim(), out var link)) CoreWebView2.Navigate(link.AbsoluteUri);
        }

        internal void ShowPage(string html) =>
            page.Text = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, @"<(head|script|style)\b.*?</\1>|<[^>]*>", " ",
                RegexOptions.Singleline | RegexOptions.IgnoreCase)), @"\s+", " ").Trim();

        internal void AddLine(string text) => page.Text += Environment.NewLine + text;
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Ignores its folders and options and never fails, whereas the real CreateAsync throws
        /// WebView2RuntimeNotFoundException when no WebView2 runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder, CoreWebView2EnvironmentOptions? options) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-Stub";
    }

    public class CoreWebView2CookieManager
    {
        internal readonly CookieContainer Jar = new();

        /// <summary>
        /// Returns System.Net cookies from the stub's own HttpClient jar, whereas the real call
        /// returns CoreWebView2Cookie objects for the browser's cookies.
        /// </summary>
        public Task<List<Cookie>> GetCookiesAsync(string uri) => Task.FromResult(Jar.GetCookies(new Uri(uri)).Cast<Cookie>().ToList());
    }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }
    public enum CoreWebView2PermissionKind { Notifications, Geolocation, Camera }
    public enum CoreWebView2PermissionState { Default, Allow }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status) { IsSuccess = isSuccess; WebErrorStatus = status; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; }
        public string Uri { get; } = "";
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private readonly WebView2.WinForms.WebView2 view;
        private readonly HttpClient http;

        internal CoreWebView2(WebView2.WinForms.WebView2 view)
        {
            this.view = view;
            http = new HttpClient(new HttpClientHandler { CookieContainer = CookieManager.Jar });
        }

        public string Source { get; private set; } = "about:blank";
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; } = new();
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<object>? DocumentTitleChanged;
        /// <summary>
        /// This stub never raises PermissionRequested or NewWindowRequested because it runs no page
        /// scripts, whereas the real control raises them when a page asks for a permission or opens
        /// a window.
        /// </summary>
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                Completed(false, CoreWebView2WebErrorStatus.OperationCanceled);
                return;
            }
            HttpResponseMessage res;
            string html;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                req.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                res = await http.SendAsync(req).ConfigureAwait(false);
                html = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                view.BeginInvoke(() => Completed(false, CoreWebView2WebErrorStatus.CannotConnect));
                return;
            }
            view.BeginInvoke(() =>
            {
                Source = res.RequestMessage.RequestUri.AbsoluteUri;
                view.ShowPage(html);
                DocumentTitle = WebUtility.HtmlDecode(Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value);
                DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
                Completed(res.IsSuccessStatusCode, CoreWebView2WebErrorStatus.Unknown);
                res.Dispose();
            });
        }

        private void Completed(bool success, CoreWebView2WebErrorStatus status) =>
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success, status));

        public void NavigateToString(string html)
        {
            Source = "about:blank";
            view.ShowPage(html);
            view.BeginInvoke(() => Completed(true, CoreWebView2WebErrorStatus.Unknown));
        }

        /// <summary>
        /// Runs nothing: the script is appended to the page text as a "&gt; " line and the result
        /// is always "null", whereas the real call runs the script in the page and returns its JSON
        /// result.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            view.AddLine("> " + script);
            return Task.FromResult("null");
        }

        internal void Post(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));
    }
}
