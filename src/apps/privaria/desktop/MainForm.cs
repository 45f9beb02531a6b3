/*
 * Hosts the web application in a WebView2 control inside a window that hides to the notification
 * area instead of closing. The constructor wires the tray menu, timers and event handlers, and the
 * Shown handler calls Start, which creates the browser environment and loads the home page. Pages
 * from the same host exchange JSON messages with the form, which become Windows toasts, tray
 * balloons or reminders. Toast clicks come back through OnToast to run actions, install updates or
 * open a route. State shared across these paths includes waitingFirstLoad, pendingLink and
 * available, all touched only on the UI thread through BeginInvoke.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Privaria.Desktop;

/// <summary>Fenêtre principale de PRIVARIA : l'application web dans WebView2, avec icône dans la barre d'état.</summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Page shown with NavigateToString when a navigation fails, so the window is never left blank
    /// while the retry timer keeps trying the real home page.
    /// </summary>
    private const string Offline = """
<!doctype html><html lang="fr"><head><meta charset="utf-8"><title>PRIVARIA</title><style>
body{margin:0;height:100vh;display:grid;place-items:center;font-family:'Segoe UI',sans-serif;background:#f6f6f4;color:#3a3b3c;text-align:center}
h1{font-size:22px;margin:0 0 8px}p{margin:0 0 6px;color:#5a5b5d}footer{position:fixed;bottom:18px;left:0;right:0;font-size:12px;color:#b5b5b5}</style></head>
<body><main><h1>Première connexion nécessaire</h1><p>PRIVARIA doit se connecter une première fois à Internet pour préparer le mode hors connexion.</p>
<p>L'application réessaie toute seule dès que la connexion revient.</p></main><footer>Produit par Studio Exemple</footer></body></html>
""";
    private readonly Uri home;
    private readonly bool startHidden;
    private readonly bool justUpdated;
    /// <summary>
    /// Null until Start finishes EnsureCoreWebView2Async, so every method that scripts the page
    /// first checks CoreWebView2 for null.
    /// </summary>
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    private readonly NotifyIcon tray = new();
    /// <summary>
    /// CheckOnClick makes a click toggle Checked, and the CheckedChanged handler in the constructor
    /// writes that value straight to the setting.
    /// </summary>
    private readonly ToolStripMenuItem autoStart = new("Démarrer PRIVARIA avec Windows") { CheckOnClick = true };
    /// <summary>
    /// Every 15 seconds, while the offline page is up, a tick tries the home page again.
    /// </summary>
    private readonly System.Windows.Forms.Timer retry = new() { Interval = 15_000 };
    /// <summary>
    /// 360 × 60,000 ms = 21,600,000 ms, so automatic update checks run every six hours.
    /// </summary>
    private readonly System.Windows.Forms.Timer updateTimer = new() { Interval = 360 * 60_000 };
    private SplashForm? splash;
    /// <summary>
    /// waitingFirstLoad is true from a failed navigation until an http(s) page loads; quitting lets
    /// OnFormClosing really close; hintShown limits the hide-to-tray toast to once per run.
    /// </summary>
    private bool waitingFirstLoad, quitting, hintShown;
    /// <summary>
    /// A "#/" route kept until the WebView exists (Start appends it to the first URL) or until the
    /// fallback balloon is clicked.
    /// </summary>
    private string? pendingLink;
    /// <summary>
    /// Release found by the last CheckUpdate, reused by InstallUpdate to avoid asking again.
    /// </summary>
    private Updater.Release? available;

    public MainForm(Uri home, EventWaitHandle show, bool startHidden, bool justUpdated)
    {
        this.home = home;
        this.startHidden = startHidden;
        this.justUpdated = justUpdated;
        Text = "PRIVARIA";
        MinimumSize = new Size(900, 600);
        LoadBounds();
        using var icon = typeof(MainForm).Assembly.GetManifestResourceStream("privaria.ico");
        if (icon != null) Icon = new Icon(icon);
        Controls.Add(web);
        // With no "Installe" setting, this is treated as a first run: start-with-Windows is turned
        // on once, and the marker stops it from being forced again later.
        if (Settings.Get("Installe") == null)     // première exécution : démarrage avec Windows
        {
            Settings.StartsWithWindows = true;
            Settings.Set("Installe", "1");
        }
        autoStart.Checked = Settings.StartsWithWindows;
        autoStart.CheckedChanged += (_, _) => Settings.StartsWithWindows = autoStart.Checked;
        tray.Icon = Icon;
        tray.Text = "PRIVARIA";
        tray.Visible = true;
        tray.ContextMenuStrip = new ContextMenuStrip();
        tray.ContextMenuStrip.Items.Add("Ouvrir PRIVARIA", null, (_, _) => Reveal());
        tray.ContextMenuStrip.Items.Add(autoStart);
        tray.ContextMenuStrip.Items.Add("Rechercher une mise à jour", null, async (_, _) => await CheckUpdate(manual: true));
        tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        tray.ContextMenuStrip.Items.Add($"Version {Updater.Current}", null).Enabled = false;
        tray.ContextMenuStrip.Items.Add("Quitter PRIVARIA", null, (_, _) => Quit());
        tray.DoubleClick += (_, _) => Reveal();
        // The balloon is only shown as a fallback in OnMessage, which sets pendingLink just
        // before, so the click opens that notification's route.
        tray.BalloonTipClicked += (_, _) => { Reveal(); if (pendingLink != null) Go(pendingLink); };
        retry.Tick += (_, _) =>
        {
            // Only retries while the offline page is showing and a network interface reports
            // available, so ticks during a real outage do nothing.
            if (waitingFirstLoad && System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                web.CoreWebView2?.Navigate(home.AbsoluteUri + "?source=desktop");
        };
        updateTimer.Tick += async (_, _) => await CheckUpdate(manual: false);
        // The event arrives on a worker thread; BeginInvoke moves Reconnected to the UI thread and
        // needs a created handle.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        { if (e.IsAvailable && IsHandleCreated) BeginInvoke(Reconnected); };
        Resize += (_, _) => Background(WindowState == FormWindowState.Minimized || !Visible);
        // Waits forever (-1) and re-arms after each signal (executeOnlyOnce false), so every
        // signal of the handle brings the window forward.
        ThreadPool.RegisterWaitForSingleObject(show, (_, _) => { if (IsHandleCreated) BeginInvoke(Reveal); }, null, -1, false);
        Shown += async (_, _) =>
        {
            // A hidden start shows no splash; otherwise the splash is owned by this form until the
            // first navigation completes or 8 seconds pass.
            if (startHidden) Hide();
            else { splash = new SplashForm(); splash.Show(this); }
            await Start();
            if (justUpdated) Toasts.Simple("PRIVARIA est à jour", $"Version {Updater.Current} installée. Vos données et votre session sont conservées.", "#/");
            // The first automatic check runs one minute after startup; the six-hour timer then
            // takes over.
            _ = Task.Delay(60_000).ContinueWith(_ => { if (IsHandleCreated) BeginInvoke(async () => await CheckUpdate(false)); });
            updateTimer.Start();
        };
    }

    private void LoadBounds()
    {
        // Stored as "x,y,width,height,state", for example "100,50,1200,800,normal"; any split that
        // is not five parts with four integers falls back to maximized.
        var parts = Settings.Get("Fenetre")?.Split(',');
        if (parts is { Length: 5 } && parts.Take(4).All(s => int.TryParse(s, out _)))
        {
            var r = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
            // A saved rectangle that touches no current screen's working area is ignored, so the
            // window is not placed off-screen after a display change.
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
                // Anything other than "max" in the fifth part restores as Normal.
                WindowState = parts[4] == "max" ? FormWindowState.Maximized : FormWindowState.Normal;
                return;
            }
        }
        WindowState = FormWindowState.Maximized;
    }

    private void SaveBounds()
    {
        // When maximized or minimized, RestoreBounds gives the normal-size rectangle, so
        // un-maximizing next time returns to the user's last size.
        var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        Settings.Set("Fenetre", $"{b.X},{b.Y},{b.Width},{b.Height},{(WindowState == FormWindowState.Maximized ? "max" : "normal")}");
    }

    private void CloseSplash()
    {
        if (splash == null) return;
        splash.Close();
        splash = null;
    }

    private async Task Start()
    {
        try
        {
            // Profile, cookies and session live under LocalApplicationData\PRIVARIA\Donnees, which
            // keeps them across restarts and updates.
            var data = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIVARIA", "Donnees");
            var options = new CoreWebView2EnvironmentOptions(
                // l'application ne doit pas ralentir en arrière-plan
                additionalBrowserArguments: "--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows");
            var env = await CoreWebView2Environment.CreateAsync(null, data, options);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            CloseSplash();
            MessageBox.Show("Windows doit installer le composant Microsoft Edge WebView2 pour ouvrir PRIVARIA.\n" +
                            "La page de téléchargement de Microsoft va s'ouvrir.", "PRIVARIA", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Browser("https://developer.microsoft.com/microsoft-edge/webview2/");
            // Without the runtime the app cannot work, so it exits after opening the download
            // page.
            Quit();
            return;
        }
        var core = web.CoreWebView2;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.IsZoomControlEnabled = true;
        // Appending the app version lets the server tell desktop requests apart from ordinary
        // browsers.
        core.Settings.UserAgent = core.Settings.UserAgent + " PRIVARIA-Desktop/" + Updater.Current;
        core.DocumentTitleChanged += (_, _) => { Text = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "PRIVARIA" : core.DocumentTitle; tray.Text = "PRIVARIA"; };
        // Only notifications, geolocation and camera are granted automatically, and only for
        // same-site origins; other requests keep the default state.
        core.PermissionRequested += (_, e) => { if (e.PermissionKind is CoreWebView2PermissionKind.Notifications or CoreWebView2PermissionKind.Geolocation or CoreWebView2PermissionKind.Camera && SameSite(e.Uri)) e.State = CoreWebView2PermissionState.Allow; };
        core.NavigationStarting += (_, e) =>            // PRIVARIA reste dans PRIVARIA, le reste dans le navigateur
        {
            // Only http(s) targets are checked; other schemes proceed inside the WebView.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && u.Scheme is "http" or "https")
            {
                if (!SameSite(e.Uri)) { e.Cancel = true; Browser(e.Uri); }
            }
        };
        core.NewWindowRequested += (_, e) => { if (!SameSite(e.Uri)) { e.Handled = true; Browser(e.Uri); } };
        core.WebMessageReceived += (_, e) => OnMessage(e);
        core.NavigationCompleted += (_, e) =>
        {
            CloseSplash();
            // la page hors connexion (about:blank) n'arrête pas les essais
            if (e.IsSuccess) { if (core.Source.StartsWith("http")) { waitingFirstLoad = false; retry.Stop(); } Background(!Visible || WindowState == FormWindowState.Minimized); return; }
            // Cancelled navigations are not treated as lost connectivity and leave the current
            // page as it is.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            waitingFirstLoad = true;
            core.NavigateToString(Offline);
            retry.Start();
        };
        // Closes the splash after 8 seconds even when no navigation completes.
        _ = Task.Delay(8000).ContinueWith(_ => { if (IsHandleCreated) BeginInvoke(CloseSplash); });
        // A pendingLink such as "#/tasks" becomes the URL fragment, giving home +
        // "?source=desktop#/tasks".
        core.Navigate(home.AbsoluteUri + "?source=desktop" + pendingLink);
        pendingLink = null;
    }

    // ---- relais des notifications de PRIVARIA vers les notifications Windows

    private void OnMessage(CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from pages outside the home host and port are dropped before parsing.
        if (!SameSite(e.Source)) return;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var m = doc.RootElement;
            // Any exception while reading the JSON, such as a non-string type or a non-integer id,
            // is swallowed by the catch below, so a malformed message is simply ignored.
            if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("type", out var type)) return;
            switch (type.GetString())
            {
                case "notify":
                    var title = Clip(m.TryGetProperty("title", out var t) ? t.GetString() : null, 120) ?? "PRIVARIA";
                    var body = Clip(m.TryGetProperty("body", out var b) ? b.GetString() : null, 300) ?? "";
                    var link = m.TryGetProperty("link", out var l) ? l.GetString() : null;
                    // Only in-app "#/" routes are kept; any other link or none becomes
                    // "#/notifications".
                    link = link != null && link.StartsWith("#/") ? link : "#/notifications";
                    var nid = m.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt32() : 0;
                    var acts = new List<(string id, string title)>();
                    if (m.TryGetProperty("actions", out var actsEl) && actsEl.ValueKind == JsonValueKind.Array)
                        foreach (var a in actsEl.EnumerateArray())
                            if (a.TryGetProperty("id", out var aid) && a.TryGetProperty("title", out var atitle))
                                acts.Add((aid.GetString() ?? "", atitle.GetString() ?? ""));
                    // Only the level "orange" sets the flag passed to Toasts.Alert.
                    var fire = m.TryGetProperty("level", out var lv) && lv.GetString() == "orange";
                    // Alert returning true means the toast was shown; false falls through to the
                    // tray balloon.
                    if (Toasts.Alert(nid, title, body, link, fire, acts)) break;
                    // Repli si le toast n'a pas pu s'afficher
                    pendingLink = link;
                    // ShowBalloonTip rejects empty text, so a blank body becomes a single space.
                    tray.ShowBalloonTip(10_000, Clip(title, 63) ?? "PRIVARIA", string.IsNullOrWhiteSpace(body) ? " " : Clip(body, 250), ToolTipIcon.None);
                    break;
                case "dismiss":
                    // Non-numeric entries are skipped; a missing ids array dismisses an empty
                    // list.
                    Toasts.Dismiss(m.TryGetProperty("ids", out var ids) && ids.ValueKind == JsonValueKind.Array
                        ? ids.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32()).ToList()
                        : new List<int>());
                    break;
                case "reminders":
                    if (m.TryGetProperty("list", out var rems) && rems.ValueKind == JsonValueKind.Array)
                        Toasts.ScheduleReminders(rems);
                    break;
            }
        }
        catch (Exception) { }
    }

    /// <summary>Clic sur un toast : mise à jour, action (approuver / fait) envoyée à l'API PRIVARIA, ou ouverture du lien.</summary>
    internal void OnToast(ToastArguments a)
    {
        // Toast activations can arrive off the UI thread; without a handle BeginInvoke cannot run,
        // so the click is dropped.
        if (!IsHandleCreated) return;
        BeginInvoke(async () =>
        {
            if (a.Contains("update")) { await InstallUpdate(); return; }
            // Only "approve" and "done" with a notification id are sent to the server; any other
            // click opens the app.
            if (a.TryGetValue("act", out var act) && a.TryGetValue("nid", out var nid) && act is "approve" or "done")
            {
                var (ok, msg) = await Act(nid, act);
                // The result toast keeps the original title and link, so clicking it still opens
                // the related route.
                Toasts.Simple(ok ? "✅ " + msg : "⚠ " + msg, a.TryGetValue("title", out var title) ? title : "PRIVARIA",
                    a.TryGetValue("link", out var alink) ? alink : null);
                return;
            }
            Reveal();
            if (a.TryGetValue("link", out var link)) Go(link);
        });
    }

    // L'action part directement du poste avec les cookies de session de PRIVARIA.
    private async Task<(bool, string)> Act(string nid, string action)
    {
        // Session cookies come from the WebView's cookie store, which is unavailable before Start
        // completes.
        if (web.CoreWebView2 == null) return (false, "Ouvrez PRIVARIA pour terminer.");
        try
        {
            var cookies = await web.CoreWebView2.CookieManager.GetCookiesAsync(home.AbsoluteUri);
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,
                new Uri(home, "/api/notifications/" + Uri.EscapeDataString(nid) + "/act"));
            req.Headers.Add("X-Mayele", "1");
            req.Headers.Add("X-Mayele-Ctx", "app");
            req.Headers.Add("Cookie", string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value)));
            req.Content = new System.Net.Http.StringContent(JsonSerializer.Serialize(new { action }), System.Text.Encoding.UTF8, "application/json");
            using var res = await http.SendAsync(req);
            // An empty response body is read as "{}" so parsing does not throw.
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync() is { Length: > 0 } raw ? raw : "{}");
            return res.IsSuccessStatusCode
                ? (true, doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() ?? "Fait." : "Fait.")
                : (false, doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "Action impossible : ouvrez PRIVARIA." : "Action impossible : ouvrez PRIVARIA.");
        }
        catch { return (false, "Pas de connexion : ouvrez PRIVARIA pour terminer."); }
    }

    // ---- mise à jour

    private async Task CheckUpdate(bool manual)
    {
        // A null result is treated as "no newer release".
        var rel = await Updater.Check(home);
        if (rel == null)
        {
            if (manual) Toasts.Simple("PRIVARIA est à jour", $"Vous utilisez la dernière version ({Updater.Current}).", null);
            return;
        }
        // Automatic checks announce each version once, remembered in "MajProposee"; a manual check
        // announces it again.
        if (!manual && Settings.Get("MajProposee") == rel.Version) return;
        available = rel;
        Settings.Set("MajProposee", rel.Version);
        Toasts.Update(rel);
    }

    private async Task InstallUpdate()
    {
        available ??= await Updater.Check(home);
        if (available == null) { Toasts.Simple("PRIVARIA est à jour", $"Vous utilisez la dernière version ({Updater.Current}).", null); return; }
        Toasts.Simple("Mise à jour de PRIVARIA", $"Téléchargement de la version {available.Version}… PRIVARIA redémarre tout seul.", null);
        // Install returns null on success, after which the app quits; otherwise it returns a
        // message and the release URL, resolved against home, opens in the browser.
        var failure = await Updater.Install(home, available);
        if (failure != null)
        {
            Toasts.Simple("Mise à jour impossible", failure + " Le téléchargement s'ouvre dans le navigateur.", null);
            Browser(new Uri(home, available.Url).AbsoluteUri);
            return;
        }
        Quit();
    }

    // ---- actions

    private static string? Clip(string? s, int max) =>
        string.IsNullOrWhiteSpace(s) ? null : (s.Length <= max ? s : s[..(max - 1)] + "…");

    private void Go(string link)
    {
        if (!link.StartsWith("#/")) return;
        if (web.CoreWebView2 == null) { pendingLink = link; return; }
        // Serialize produces a quoted, escaped JavaScript string literal, giving for example
        // location.hash = "#/tasks".
        web.CoreWebView2.ExecuteScriptAsync("location.hash = " + JsonSerializer.Serialize(link));
    }

    private void Background(bool hidden)
    {
        if (web.CoreWebView2 == null) return;
        // Sets a global flag that page scripts can read to learn whether the window is hidden or
        // minimized.
        web.CoreWebView2.ExecuteScriptAsync("window.__privariaBackground = " + (hidden ? "true" : "false"));
    }

    private bool SameSite(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u) && (u.Scheme is "about" or "data" || (u.Host == home.Host && u.Port == home.Port));

    internal static void Browser(string url)            // http/https uniquement
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not "http" and not "https") return;
        // UseShellExecute hands the URL to the system's default handler; launch failures are
        // ignored.
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }

    private void Reconnected()
    {
        if (web.CoreWebView2 == null) return;
        // While still on the offline page, a restored connection loads home right away; otherwise
        // the page receives a synthetic 'online' event.
        if (waitingFirstLoad) { web.CoreWebView2.Navigate(home.AbsoluteUri + "?source=desktop"); return; }
        web.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('online'))");
    }

    private void Reveal()
    {
        Show();            // sort de la barre d'état si besoin…
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();        // …et passe au premier plan
        Background(false);
    }

    private void Quit()
    {
        // Must be set before Close so OnFormClosing lets the close go through instead of hiding.
        quitting = true;
        tray.Visible = false;
        Close();
        Application.Exit();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Bounds are saved only while visible, so hiding to the tray and then quitting keeps the
        // last visible placement.
        if (Visible) SaveBounds();
        // Only a user close without Quit is turned into hiding; other reasons such as Windows
        // shutting down close the form for real.
        if (!quitting && e.CloseReason == CloseReason.UserClosing)          // la croix ne quitte pas PRIVARIA
        {
            e.Cancel = true;
            Hide();
            Background(true);
            if (!hintShown)
            {
                hintShown = true;
                Toasts.Simple("PRIVARIA reste ouvert", "Les notifications et la synchronisation continuent. Clic droit sur l'icône PRIVARIA pour quitter.", null);
            }
            return;
        }
        tray.Dispose();
        base.OnFormClosing(e);
    }
}
