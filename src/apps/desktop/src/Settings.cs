/*
 * Stores per-user string preferences under one HKCU registry key and toggles a Run entry that
 * starts the executable with --hidden at sign-in. Get returns null if the key or value is absent;
 * Set creates the key first.
 */
using System;
using Microsoft.Win32;

namespace Privaria.Desktop;

// Preferences de l'hote stockees sous HKCU\Software\PRIVARIA.
internal static class Settings {
  private const string Key = @"Software\PRIVARIA", RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

  public static string? Get( string name ) {
    using RegistryKey? key = Registry.CurrentUser.OpenSubKey( Key );
    // A value stored with a non-string registry type also yields null here.
    return key?.GetValue( name ) as string;
  }

  public static void Set( string name, string value ) {
    using RegistryKey key = Registry.CurrentUser.CreateSubKey( Key )!;
    key.SetValue( name, value );
  }

  // Lecture = presence de l'entree Run\PRIVARIA ; ecriture = la pose (demarrage cache) ou la retire.
  public static bool StartsWithWindows {
    get {
      using RegistryKey? run = Registry.CurrentUser.OpenSubKey( RunKey );
      return run?.GetValue( "PRIVARIA" ) is not null;
    }
    set {
      using RegistryKey run = Registry.CurrentUser.CreateSubKey( RunKey )!;
      // Quoting keeps a path with spaces as one argument; removal with false ignores an absent
      // entry.
      if ( value )
        run.SetValue( "PRIVARIA", "\"" + Application.ExecutablePath + "\" --hidden" );
      else
        run.DeleteValue( "PRIVARIA", false );
    }
  }
}
