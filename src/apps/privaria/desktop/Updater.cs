using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace Privaria.Desktop;

/// <summary>Mise à jour depuis le portail : la version publiée, son téléchargement et le remplacement de l'exécutable.</summary>
internal static class Updater
{
    internal sealed class Release
    {
        public Release(string version, string url)
        {
            Version = version;
            Url = url;
        }

        public string Version { get; }
        public string Url { get; }      // relative au portail
    }

    /// <summary>
    /// Major.minor.build of the assembly version, e.g. "1.0.0"; the revision is dropped.
    /// </summary>
    public static string Current { get; } = typeof(Updater).Assembly.GetName().Version!.ToString(3);

    /// <summary>La version publiée si elle est plus récente et se télécharge sur le portail ; null sinon, ou en cas d'erreur.</summary>
    public static async Task<Release?> Check(Uri home)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var doc = JsonDocument.Parse(await http.GetStringAsync(new Uri(home, "/api/desktop/version")));
            var rel = new Release(doc.RootElement.GetProperty("version").GetString()!, doc.RootElement.GetProperty("url").GetString()!);
            // Versions compare numerically ("1.10.0" > "1.9.0"), and a malformed one throws and
            // gives null. The download must resolve to the same scheme, host and port as home, so
            // an absolute URL elsewhere is refused.
            return Version.Parse(rel.Version) > Version.Parse(Current)
                && new Uri(home, rel.Url).GetLeftPart(UriPartial.Authority) == home.GetLeftPart(UriPartial.Authority) ? rel : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Télécharge la version, la met à la place de l'exécutable (l'ancien devient .old) et la lance ; un message si cela échoue.</summary>
    public static async Task<string?> Install(Uri home, Release rel)
    {
        var exe = Application.ExecutablePath;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // The download is written beside the executable as .new, so a failed download leaves
            // the current file untouched.
            File.WriteAllBytes(exe + ".new", await http.GetByteArrayAsync(new Uri(home, rel.Url)));
        }
        catch (Exception) { return "Le téléchargement a échoué."; }
        try
        {
            File.Delete(exe + ".old");
            // The running executable is renamed, not overwritten.
            File.Move(exe, exe + ".old");
            File.Move(exe + ".new", exe);
        }
        catch (Exception)
        {
            // If only the first move succeeded, the old file is put back so an executable stays at
            // the path.
            if (!File.Exists(exe) && File.Exists(exe + ".old")) File.Move(exe + ".old", exe);
            return "Impossible de remplacer PRIVARIA.";
        }
        // This path now holds the downloaded version.
        Process.Start(new ProcessStartInfo(exe, "--mis-a-jour") { UseShellExecute = false });
        return null;
    }

    /// <summary>Supprime l'ancien exécutable laissé par la dernière mise à jour.</summary>
    public static void Cleanup()
    {
        // Any failure is ignored; File.Delete does not throw for a missing file.
        try { File.Delete(Application.ExecutablePath + ".old"); }
        catch (Exception) { }
    }
}
