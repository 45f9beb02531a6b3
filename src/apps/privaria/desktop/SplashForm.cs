/*
 * Borderless, centred 360×160 window kept off the taskbar, showing a bold title over a loading
 * line.
 */
namespace Privaria.Desktop;

/// <summary>Petite fenêtre affichée pendant le chargement de la première page.</summary>
internal sealed class SplashForm : Form
{
    public SplashForm()
    {
        Text = "PRIVARIA";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        ClientSize = new Size(360, 160);
        BackColor = Color.FromArgb(0xf6, 0xf6, 0xf4);
        Controls.Add(new Label { Text = "PRIVARIA", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(Font.FontFamily, 20, FontStyle.Bold) });
        // Added after the Fill label, this label docks first, so the title fills only the space
        // left above it.
        Controls.Add(new Label { Text = "Chargement en cours…", Dock = DockStyle.Bottom, Height = 48, TextAlign = ContentAlignment.MiddleCenter });
    }
}
