using System.Windows.Forms;

namespace Privaria.Desktop;

// Ce que le SDK Windows Forms de .NET 6+ genere ; net48 ne l'a pas.
internal static class ApplicationConfiguration {
  public static void Initialize() {
    Application.EnableVisualStyles();
    // Must run before any form exists, or WinForms throws.
    Application.SetCompatibleTextRenderingDefault( false );
  }
}
