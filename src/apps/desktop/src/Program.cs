using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Privaria.Desktop;

static class Program {
  // L'URL de production reste la valeur par defaut ; --url= n'est accepte que pour une adresse loopback.
  private const string DefaultUrl = "https://portal.example/";
  private const string InstanceName = "PRIVARIA.Desktop.Instance";

  internal static MainForm? Window;

  [STAThread]
  static void Main( string[] args ) {
    // Apres une mise a jour (--mis-a-jour), on attend que l'ancien exe libere le mutex au lieu de sortir d'entree.
    bool postUpdate = args.Any( a => a.Equals( "--mis-a-jour", StringComparison.OrdinalIgnoreCase ) );

    // Mutex nomme : une seule instance a la fois.
    var mutex = new Mutex( true, InstanceName, out bool first );
    try {
      if ( !first && postUpdate ) {
        try {
          // Only after an update: wait up to 20 seconds for the old exe to release; success makes
          // this process the owner.
          first = mutex.WaitOne( TimeSpan.FromSeconds( 20 ) );
        } catch ( AbandonedMutexException ) {
          // The previous owner exited without releasing; ownership still passes to this thread.
          first = true;
        }
      }

      // Une instance deja lancee est signalee pour qu'elle se montre, puis on sort.
      using var show = new EventWaitHandle( false, EventResetMode.AutoReset, InstanceName + ".Show" );
      if ( !first ) {
        show.Set();
        return;
      }

      ApplicationConfiguration.Initialize();

      Updater.Cleanup();

      // Activations arriving before Window is assigned are dropped.
      ToastNotificationManagerCompat.OnActivated += e => Window?.OnToast( ToastArguments.Parse( e.Argument ) );

      // Demarrage cache : parametre --hidden (entree Run de Windows) ou activation par un toast.
      bool hidden = args.Any( a => a.Equals( "--hidden", StringComparison.OrdinalIgnoreCase ) ) ||
                    ToastNotificationManagerCompat.WasCurrentProcessToastActivated();
      Window = new MainForm( ResolveUrl( args ), show, hidden, postUpdate );
      Application.Run( Window );
      // Keeps the mutex alive until the message loop ends.
      GC.KeepAlive( mutex );
    } finally {
      mutex?.Dispose();
    }
  }

  private static Uri ResolveUrl( string[] args ) {
    string? raw = args.FirstOrDefault( a => a.StartsWith( "--url=", StringComparison.OrdinalIgnoreCase ) )?[ 6.. ];
    return raw is not null && Uri.TryCreate( raw, UriKind.Absolute, out var u ) && u.IsLoopback ? u : new Uri( DefaultUrl );
  }
}
