using System.Diagnostics;
using System.Net;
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
    public readonly int Port;
    private Process? portal;
    private Thread? ui;

    public App()
    {
        // Port 0 asks the system for a free port; it is released at once so the portal can bind
        // it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // Rien ne sort de la machine : https (l'adresse de production) va vers un port local fermé, http vers le portail stand-in.
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("http_proxy", Home);
        // Loopback bypasses both proxies, so Home is reached directly.
        Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1");
        // Premier lancement : ni préférences ni entrée Run, et le .old d'une mise à jour à supprimer.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\PRIVARIA", false);
        Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!.DeleteValue("PRIVARIA", false);
        File.WriteAllText(Application.ExecutablePath + ".old", "");
        StartPortal();
        Start($"--url={Home}");
    }

    public string Home => $"http://127.0.0.1:{Port}/";
    internal MainForm Window => Program.Window!;

    public void StartPortal(params string[] args)
    {
        StopPortal();
        // From the test output folder, five levels up is the repository root.
        var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/portal.py");
        portal = Process.Start("python3", string.Join(" ", new[] { script, "--port", $"{Port}" }.Concat(args).Select(a => $"\"{a}\"")));
        // Waits until the portal accepts connections, not just until its process has started.
        Until(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } });
    }

    public void StopPortal()
    {
        portal?.Kill();
        portal?.WaitForExit();
        portal = null;
    }

    /// <summary>Quitte l'instance lancée, puis Program.Main sur son propre fil.</summary>
    public void Start(params string[] args)
    {
        Quit();
        var before = Program.Window;
        // Main runs on its own thread, which becomes the app's UI thread; tests reach it only
        // through Invoke.
        ui = new Thread(() => typeof(MainForm).Assembly.EntryPoint!.Invoke(null, new object[] { args }));
        ui.Start();
        // Invoke needs a new window with a handle, not the previous instance's.
        Until(() => Program.Window != before && Window.IsHandleCreated);
    }

    private void Quit()
    {
        if (ui == null) return;
        // Join waits for Main to return, so the next start finds no message loop still running.
        On(() => Application.Exit());
        ui.Join();
    }

    public T On<T>(Func<T> f) => (T)Window.Invoke(f);
    public void On(Action a) => Window.Invoke(a);

    public void Until(Func<bool> check)
    {
        // Polls every 100 ms for at most 20 s, then fails the test.
        for (var end = DateTime.Now.AddSeconds(20); !check(); Thread.Sleep(100))
            Assert.True(DateTime.Now < end, "délai dépassé");
    }

    private WebView2 Web => Window.Controls.OfType<WebView2>().Single();
    /// <summary>
    /// Controls[0] is the page label, the first control the stub adds.
    /// </summary>
    public string Page => On(() => Web.Controls[0].Text);
    public void Type(string line) => On(() => Web.Submit(line));

    /// <summary>Les toasts ouverts qui montrent tous ces textes.</summary>
    public List<Form> Toasts(params string[] texts) => On(() => Application.OpenForms.Cast<Form>()
        .Where(f => f != Window && texts.All(t => f.Controls.Cast<Control>().Any(c => c.Text == t))).ToList());

    public void Click(string text) => On(() => Toasts(text).SelectMany(f => f.Controls.OfType<Button>()).First(b => b.Text == text).PerformClick());

    public void Dispose()
    {
        Quit();
        StopPortal();
    }
}

/// <summary>Chaque Program.Main ajoute un gestionnaire OnActivated : les tests suivent l'ordre de leur nom, ceux qui relancent l'application en dernier.</summary>
public sealed class ByName : ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase => testCases.OrderBy(t => t.TestMethod.Method.Name);
}
