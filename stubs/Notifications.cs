// Stand-in des notifications Windows (Microsoft.Toolkit.Uwp.Notifications), qui demandent la plateforme de notifications de Windows.
// Un toast est une petite fenêtre en bas à droite de l'écran ; un clic sur son texte ou un bouton rend ses arguments à OnActivated.
namespace Microsoft.Toolkit.Uwp.Notifications
{
    public class ToastArguments
    {
        private readonly Dictionary<string, string?> values = new();

        internal ToastArguments Set(string key, string? value)
        {
            values[key] = value;
            return this;
        }

        public bool Contains(string key) => values.ContainsKey(key);

        public bool TryGetValue(string key, out string value)
        {
            var found = values.TryGetValue(key, out var v);
            value = v ?? "";
            return found;
        }

        // « ; » sépare les paires et « = » la clé de la valeur : les deux sont échappés, ainsi que « % ».
        public override string ToString() =>
            string.Join(";", values.Select(p => Escape(p.Key) + (p.Value == null ? "" : "=" + Escape(p.Value))));

        private static string Escape(string s) => s.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D");

        public static ToastArguments Parse(string text)
        {
            var args = new ToastArguments();
            foreach (var pair in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=');
                args.Set(Uri.UnescapeDataString(kv[0]), kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : null);
            }
            return args;
        }
    }

    public class ToastButton
    {
        internal string Content = "";
        internal readonly ToastArguments Arguments = new();

        public ToastButton SetContent(string content)
        {
            Content = content;
            return this;
        }

        public ToastButton AddArgument(string key, string value)
        {
            Arguments.Set(key, value);
            return this;
        }
    }

    public class ToastNotification
    {
        public string Tag { get; set; } = "";
    }

    public class ScheduledToastNotification : ToastNotification
    {
        internal System.Windows.Forms.Timer? Timer;
    }

    public class ToastContentBuilder
    {
        private readonly ToastArguments arguments = new();
        private readonly List<string> texts = new();
        private readonly List<ToastButton> buttons = new();

        public ToastContentBuilder AddArgument(string key) => AddArgument(key, null);

        public ToastContentBuilder AddArgument(string key, string? value)
        {
            arguments.Set(key, value);
            return this;
        }

        public ToastContentBuilder AddText(string text)
        {
            texts.Add(text);
            return this;
        }

        public ToastContentBuilder AddButton(ToastButton button)
        {
            buttons.Add(button);
            return this;
        }

        /// <summary>
        /// Opens a WinForms window that stays on screen until it is clicked or closed through
        /// History, whereas Windows hides a real toast after a few seconds and keeps it in the
        /// action centre.
        /// </summary>
        public void Show(Action<ToastNotification>? customize = null)
        {
            var toast = new ToastNotification();
            customize?.Invoke(toast);
            new ToastWindow(toast.Tag, texts, arguments, buttons).Show();
        }

        /// <summary>
        /// Delivery here rests on a WinForms timer in the running process, capped at int.MaxValue
        /// milliseconds, so nothing shows once the app has exited, whereas Windows delivers
        /// scheduled toasts itself, even when the app is closed.
        /// </summary>
        public void Schedule(DateTimeOffset deliveryTime, Action<ScheduledToastNotification>? customize = null)
        {
            var toast = new ScheduledToastNotification();
            customize?.Invoke(toast);
            var timer = toast.Timer = new System.Windows.Forms.Timer
            {
                Interval = (int)Math.Max(1, Math.Min(int.MaxValue, (deliveryTime - DateTimeOffset.Now).TotalMilliseconds))
            };
            timer.Tick += (_, _) =>
            {
                ToastNotifierCompat.Scheduled.Remove(toast);
                timer.Dispose();
                new ToastWindow(toast.Tag, texts, arguments, buttons).Show();
            };
            ToastNotifierCompat.Scheduled.Add(toast);
            timer.Start();
        }
    }

    public class ToastNotifierCompat
    {
        internal static readonly List<ScheduledToastNotification> Scheduled = new();

        public IReadOnlyList<ScheduledToastNotification> GetScheduledToastNotifications() => Scheduled.ToList();

        public void RemoveFromSchedule(ScheduledToastNotification toast)
        {
            toast.Timer?.Dispose();
            Scheduled.Remove(toast);
        }
    }

    public class ToastNotificationHistoryCompat
    {
        public void Remove(string tag)
        {
            foreach (var toast in Application.OpenForms.OfType<ToastWindow>().Where(t => Equals(t.Tag, tag)).ToList()) toast.Close();
        }

        public void Clear()
        {
            foreach (var toast in Application.OpenForms.OfType<ToastWindow>().ToList()) toast.Close();
        }
    }

    public class ToastNotificationActivatedEventArgsCompat
    {
        internal ToastNotificationActivatedEventArgsCompat(string argument) { Argument = argument; }
        public string Argument { get; }
    }

    public static class ToastNotificationManagerCompat
    {
        public static event Action<ToastNotificationActivatedEventArgsCompat>? OnActivated;

        public static ToastNotificationHistoryCompat History { get; } = new();

        public static ToastNotifierCompat CreateToastNotifier() => new();

        // Windows lance l'application avec -ToastActivated quand on clique un toast alors qu'elle est fermée.
        public static bool WasCurrentProcessToastActivated() => Environment.GetCommandLineArgs().Contains("-ToastActivated");

        /// <summary>
        /// Raised on the UI thread from a click in the window, whereas the toolkit raises
        /// OnActivated on a background thread.
        /// </summary>
        internal static void Activate(ToastArguments arguments) => OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat(arguments.ToString()));
    }

    internal sealed class ToastWindow : Form
    {
        public ToastWindow(string tag, List<string> texts, ToastArguments arguments, List<ToastButton> buttons)
        {
            Tag = tag;
            Text = texts.FirstOrDefault() ?? "";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            var y = 8;
            foreach (var text in texts)
            {
                var label = new Button { Text = text, Location = new Point(10, y), Size = new Size(330, 44), FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft };
                label.FlatAppearance.BorderSize = 0;
                label.Click += (_, _) => Open(arguments);
                Controls.Add(label);
                y += 46;
            }
            var x = 10;
            foreach (var b in buttons)
            {
                var button = new Button { Text = b.Content, Location = new Point(x, y), Size = new Size(105, 28) };
                button.Click += (_, _) => Open(b.Arguments);
                Controls.Add(button);
                x += 110;
            }
            ClientSize = new Size(350, y + (buttons.Count > 0 ? 36 : 0));
            var area = Screen.PrimaryScreen.WorkingArea;
            var below = Application.OpenForms.OfType<ToastWindow>().Sum(t => t.Height + 6);
            Location = new Point(area.Right - Width - 6, area.Bottom - below - Height - 6);
        }

        private void Open(ToastArguments arguments)
        {
            Close();
            ToastNotificationManagerCompat.Activate(arguments);
        }
    }
}
