using Microsoft.Win32;
using Xunit;

namespace Privaria.Desktop.Tests;

[TestCaseOrderer("Privaria.Desktop.Tests.ByName", "Privaria.Desktop.Tests")]
public sealed class DesktopTests : IClassFixture<App>
{
    private const string Title = "PRIVARIA - Accueil";
    private readonly App app;

    public DesktopTests(App app) => this.app = app;

    [Fact]
    public void A_FirstStartShowsThePortalPageAndRegistersTheRunEntry()
    {
        app.Until(() => app.On(() => app.Window.Text) == Title);
        using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // The value must end in a closing quote and then --hidden, so the executable path is
        // quoted and the start at logon is hidden.
        Assert.EndsWith("\" --hidden", run?.GetValue("PRIVARIA") as string);
        Assert.False(File.Exists(Application.ExecutablePath + ".old"));
    }

    [Fact]
    public void B_PageLineFollowsSameSiteLinksOnly()
    {
        app.Type("/?vue=demandes");
        app.Until(() => app.Page.Contains("vue=demandes"));
        // localhost reaches the same port under another host name, so it counts as another site;
        // the fixed wait gives a link that is wrongly followed time to load before the negative
        // check.
        app.Type($"http://localhost:{app.Port}/?vue=ailleurs");
        Thread.Sleep(1000);
        Assert.DoesNotContain("ailleurs", app.Page);
    }

    [Fact]
    public void C_NotifyShowsAToastWhoseClickOpensItsLink()
    {
        app.Type("""{"type":"notify","id":7,"title":"Demande 7","body":"À approuver","link":"#/demandes/7","level":"orange","actions":[{"id":"approve","title":"Approuver"}]}""");
        // The orange level is expected to mark the alert, which Toasts.Alert shows as a 🔥 prefix,
        // with its action shown as a button.
        app.Until(() => app.Toasts("🔥 Demande 7", "À approuver", "Approuver").Any());
        // Un lien hors de l'application devient #/notifications ; le clic montre la fenêtre et ouvre le lien.
        app.Type("""{"type":"notify","id":8,"title":"Demande 8","link":"https://ailleurs.example/"}""");
        app.On(() => app.Window.Hide());
        app.Click("Demande 8");
        // The WebView2 stub writes each executed script to the page as a "> " line, so the text
        // shows which hash was set.
        app.Until(() => app.On(() => app.Window.Visible) && app.Page.Contains("> location.hash = \"#/notifications\""));
    }

    [Fact]
    public void D_DismissClosesTheGivenToastsThenAll()
    {
        foreach (var id in new[] { 21, 22, 23 }) app.Type($$"""{"type":"notify","id":{{id}},"title":"Avis {{id}}"}""");
        app.Type("""{"type":"dismiss","ids":[21,22]}""");
        Assert.Empty(app.Toasts("Avis 21"));
        Assert.Empty(app.Toasts("Avis 22"));
        Assert.Single(app.Toasts("Avis 23"));
        app.Type("""{"type":"dismiss"}""");
        // With no texts, Toasts matches every open form except the main window, so this checks
        // that a dismiss without ids closes them all.
        Assert.Empty(app.Toasts());
    }

    [Fact]
    public void E_RemindersShowAtTheirTimeAndTheLastListWins()
    {
        string At(int seconds) => DateTimeOffset.Now.AddSeconds(seconds).ToString("o");
        app.Type($$"""{"type":"reminders","list":[{"id":31,"title":"Rappel remplacé","at":"{{At(3)}}"}]}""");
        app.Type($$"""{"type":"reminders","list":[{"id":32,"title":"Rappel à l'heure","at":"{{At(2)}}"},{"id":33,"title":"Rappel passé","at":"{{At(-60)}}"}]}""");
        Assert.Empty(app.Toasts("Rappel à l'heure"));
        app.Until(() => app.Toasts("Rappel à l'heure").Any());
        // Two more seconds take the clock past the replaced reminder's original 3-second mark, so
        // its absence shows it was unscheduled, not merely late.
        Thread.Sleep(2000);
        Assert.Empty(app.Toasts("Rappel remplacé"));
        Assert.Empty(app.Toasts("Rappel passé"));
    }

    [Fact]
    public void F_ActionButtonsPostWithTheSessionCookie()
    {
        void Approve(int id)
        {
            // Dismissing first leaves only the new toast with an Approuver button for Click to
            // find.
            app.Type("""{"type":"dismiss"}""");
            // The ; and = in the title are separators in toast arguments, so a result toast that
            // repeats the title shows they survived escaping.
            app.Type($$"""{"type":"notify","id":{{id}},"title":"Congé ; jours=3","actions":[{"id":"approve","title":"Approuver"}]}""");
            app.Click("Approuver");
        }
        Approve(41);
        app.Until(() => app.Toasts("✅ Demande approuvée.", "Congé ; jours=3").Any());
        // A second approval of id 41 must be refused; with the portal stopped, id 42 gets the
        // offline message.
        Approve(41);
        app.Until(() => app.Toasts("⚠ Cette notification a déjà été traitée.").Any());
        app.StopPortal();
        Approve(42);
        app.Until(() => app.Toasts("⚠ Pas de connexion : ouvrez PRIVARIA pour terminer.").Any());
        app.StartPortal();
    }

    [Fact]
    public async Task G_CheckReturnsOnlyANewerReleaseFromThePortal()
    {
        var file = typeof(App).Assembly.Location;
        // The test assembly serves as the release file; these checks assume the app's own version
        // is at least 1.0.0 and below 1.1.0.
        app.StartPortal("--release", "1.1.0", file);
        var release = await Updater.Check(new Uri(app.Home));
        Assert.Equal(("1.1.0", "/downloads/" + Path.GetFileName(file)), (release?.Version, release?.Url));
        app.StartPortal("--release", "1.1.0", file, "--url", "http://ailleurs.example/privaria.exe");
        Assert.Null(await Updater.Check(new Uri(app.Home)));
        app.StartPortal("--release", "1.0.0", file);
        Assert.Null(await Updater.Check(new Uri(app.Home)));
        app.StartPortal();
        Assert.Null(await Updater.Check(new Uri(app.Home)));
    }

    [Fact]
    public void H_ClosingHidesTheWindowAndHintsOnce()
    {
        app.On(() => app.Window.Close());
        Assert.False(app.On(() => app.Window.Visible));
        app.On(() => { app.Window.Show(); app.Window.Close(); });
        // The check covers both closes, so the hint toast may appear only once.
        Assert.Single(app.Toasts("PRIVARIA reste ouvert"));
        app.On(() => app.Window.Show());
    }

    [Fact]
    public void I_HiddenRestartKeepsTheBoundsAndLoadsInTheBackground()
    {
        var bounds = new Rectangle(40, 50, 950, 650);
        app.On(() => { app.Window.WindowState = FormWindowState.Normal; app.Window.Bounds = bounds; });
        // The restart must restore the bounds set just before it, keep the window hidden and tell
        // the page that it loads in the background.
        app.Start($"--url={app.Home}", "--hidden");
        app.Until(() => app.On(() => app.Window.Text) == Title);
        Assert.False(app.On(() => app.Window.Visible));
        Assert.Equal(bounds, app.On(() => app.Window.Bounds));
        app.Until(() => app.Page.Contains("> window.__privariaBackground = true"));
    }

    [Fact]
    public void J_UrlOtherThanLoopbackIsIgnored()
    {
        // Acceptée, cette adresse mènerait au portail stand-in par le proxy http.
        app.Start("--url=http://portail.example/");
        app.Until(() => app.Page.Contains("Première connexion nécessaire"));
        Assert.NotEqual(Title, app.On(() => app.Window.Text));
    }

    [Fact]
    public void K_WithoutThePortalTheOfflinePageShowsUntilItComesBack()
    {
        app.StopPortal();
        app.Start($"--url={app.Home}");
        app.Until(() => app.Page.Contains("Première connexion nécessaire"));
        // Le portail revient : l'application réessaie seule.
        app.StartPortal();
        app.Until(() => app.On(() => app.Window.Text) == Title);
    }
}
