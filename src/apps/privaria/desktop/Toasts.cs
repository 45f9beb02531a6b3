using System.Text.Json;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Privaria.Desktop;

/// <summary>Notifications Windows de PRIVARIA. Les arguments sont ceux que lit MainForm.OnToast : update, act, nid, title, link.</summary>
internal static class Toasts
{
    public static void Simple(string title, string body, string? link)
    {
        var toast = new ToastContentBuilder();
        // Without a link, the argument is left out rather than set to an empty string.
        if (link != null) toast.AddArgument("link", link);
        toast.AddText(title).AddText(body).Show();
    }

    /// <summary>Notification de la page, avec un bouton par action ; false si le toast n'a pas pu s'afficher.</summary>
    public static bool Alert(int nid, string title, string body, string link, bool fire, List<(string id, string title)> actions)
    {
        try
        {
            var id = nid.ToString();
            // The title is prefixed before the arguments are built, so the buttons carry the
            // prefixed title too.
            if (fire) title = "🔥 " + title;
            var toast = Content(id, title, body, link);
            foreach (var action in actions)
                toast.AddButton(new ToastButton().SetContent(action.title)
                    .AddArgument("act", action.id).AddArgument("nid", id).AddArgument("title", title).AddArgument("link", link));
            // The tag is the notification id, which is what Dismiss removes by.
            toast.Show(t => t.Tag = id);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Retire les toasts de ces notifications ; sans identifiant, tous ceux de PRIVARIA.</summary>
    public static void Dismiss(List<int> ids)
    {
        // An empty list clears every toast from the history, and the loop then does nothing.
        if (ids.Count == 0) ToastNotificationManagerCompat.History.Clear();
        foreach (var id in ids) ToastNotificationManagerCompat.History.Remove(id.ToString());
    }

    /// <summary>La page envoie toute sa liste : les rappels programmés avant sont remplacés, ceux déjà passés ignorés.</summary>
    public static void ScheduleReminders(JsonElement list)
    {
        var notifier = ToastNotificationManagerCompat.CreateToastNotifier();
        // Every scheduled toast is dropped first, so each list replaces the previous one, even
        // when it is shorter or empty.
        foreach (var old in notifier.GetScheduledToastNotifications()) notifier.RemoveFromSchedule(old);
        foreach (var r in list.EnumerateArray())
        {
            // Entries whose "at" is missing, unparsable or not in the future are skipped.
            if (!DateTimeOffset.TryParse(Text(r, "at"), out var at) || at <= DateTimeOffset.Now) continue;
            // The id may be a number or a string; without one, the tag is empty.
            var id = r.TryGetProperty("id", out var i) ? i.ToString() : "";
            Content(id, Text(r, "title") ?? "PRIVARIA", Text(r, "body") ?? "", Text(r, "link") ?? "#/notifications").Schedule(at, t => t.Tag = id);
        }
    }

    public static void Update(Updater.Release rel) =>
        new ToastContentBuilder().AddArgument("update")
            .AddText("Mise à jour de PRIVARIA").AddText($"La version {rel.Version} est disponible. Cliquez pour l'installer.").Show();

    private static ToastContentBuilder Content(string nid, string title, string body, string link) =>
        new ToastContentBuilder().AddArgument("nid", nid).AddArgument("title", title).AddArgument("link", link).AddText(title).AddText(body);

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
