using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Privaria.Desktop.Tests;

/// <summary>Le portail stand-in et PRIVARIA, lancés comme un utilisateur les lance ; les tests regardent par les fenêtres.</summary>
public sealed class App : IDisposable
{
    public readonly int Port = ((Func<int>)(() =>
    {
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        try { return ((System.Net.IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }))();
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
    private Process? portal;
    private Thread? ui;

    public App()
    {
        // Rien ne sort de cette machine : https (l'adresse de production) passe par un port local fermé, http par le portail stand-in.
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("http_proxy", Home);
        Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1");
        // Premier lancement : ni préférences ni entrée Run, et l'exe .old d'une mise à jour à supprimer.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\PRIVARIA", false);
        using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) run.DeleteValue("PRIVARIA", false);
        File.WriteAllText(Application.ExecutablePath + ".old", "");
        StartPortal();
        Start($"--url={Home}");
    }

    public string Home => $"http://127.0.0.1:{Port}/";
    internal MainForm Window => Program.Window!;

    public void StartPortal(params string[] args)
    {
        StopPortal();
        var script = Path.Combine(Root, "stubs", "portal.py");
        portal = Process.Start(new ProcessStartInfo("python3", string.Join(" ", new[] { script, "--port", Port.ToString() }.Concat(args).Select(a => $"\"{a}\"")))
        { UseShellExecute = false });
        Until(() => { try { using var c = new TcpClient("127.0.0.1", Port); return true; } catch (SocketException) { return false; } });
    }

    public void StopPortal()
    {
        if (portal is not { HasExited: false }) return;
        portal.Kill();
        portal.WaitForExit();
    }

    /// <summary>Lance Program.Main sur son propre fil, après avoir quitté l'instance précédente.</summary>
    public void Start(params string[] args)
    {
        Quit();
        var before = Program.Window;
        ui = new Thread(() => typeof(MainForm).Assembly.EntryPoint!.Invoke(null, new object[] { args }));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Until(() => Program.Window != before && Program.Window!.IsHandleCreated);
    }

    private void Quit()
    {
        if (ui == null) return;
        On(() => Application.Exit());
        ui.Join();
    }

    public T On<T>(Func<T> f) => (T)Window.Invoke(f);
    public void On(Action a) => Window.Invoke(a);

    public void Until(Func<bool> check)
    {
        for (var end = DateTime.Now.AddSeconds(20); !check(); Thread.Sleep(100))
            Assert.True(DateTime.Now < end, "délai dépassé");
    }

    private WebView2 Web => Window.Controls.OfType<WebView2>().Single();
    public string Page => On(() => Web.Controls[0].Text);
    public void Type(string line) => On(() => Web.Submit(line));

    /// <summary>Les toasts ouverts qui montrent tous ces textes.</summary>
    public List<Form> Toasts(params string[] texts) => On(() => Application.OpenForms.Cast<Form>()
        .Where(f => f != Window && texts.All(t => f.Controls.Cast<Control>().Any(c => c.Text == t))).ToList());

    public void Click(string text) => On(() => Application.OpenForms.Cast<Form>().Where(f => f != Window)
        .SelectMany(f => f.Controls.OfType<Button>()).First(b => b.Text == text).PerformClick());

    public void Dispose()
    {
        Quit();
        StopPortal();
    }
}

/// <summary>Ordre alphabétique des tests : chaque Program.Main ajoute un gestionnaire OnActivated, ceux qui relancent l'application passent donc en dernier.</summary>
public sealed class ByName : ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase => testCases.OrderBy(t => t.TestMethod.Method.Name);
}
