/*
 * Writes and removes per-user registry entries under HKCU. One is a Run value that starts the
 * program with --background at logon. The other two are Explorer verbs that launch it with
 * --folder and a directory. Each setting is written when enabled and deleted when disabled, so
 * repeating a call leaves the same state. Apply and RemoveAll wrap both steps and ignore
 * access-denied and security errors.
 */
using System.Security;

using Microsoft.Win32;

namespace OpenProject.V2.Services;

/// <summary>Oppstart med Windows og Explorer-høyreklikkmeny (HKCU, ingen admin).</summary>
public static class WindowsIntegration {
  private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
  private const string RunValue = "RenreTiaOppdragsmappe";
  private const string VerbName = "RenreTiaOppdragsmappe";
  private const string VerbKeyDirBg = @"Software\Classes\Directory\Background\shell\" + VerbName;
  private const string VerbKeyDir = @"Software\Classes\Directory\shell\" + VerbName;
  private static readonly string[] VerbKeys = {
    VerbKeyDirBg, VerbKeyDir,
  };

  private static string ExePath =>
    Environment.ProcessPath ?? throw new InvalidOperationException("Unknown exe path");

  public static void SetStartWithWindows(bool enabled) {
    using RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey);
    if (enabled) {
      k.SetValue(RunValue, $"\"{ExePath}\" --background");
    }
    else {
      k.DeleteValue(RunValue, throwOnMissingValue: false);
    }
  }

  public static void SetExplorerContextMenu(bool enabled, string hotkeyText) {
    foreach (string vkey in VerbKeys) {
      if (!enabled) {
        // Disabling removes the verb key together with its command subkey.
        Registry.CurrentUser.DeleteSubKeyTree(vkey, throwOnMissingSubKey: false);
        continue;
      }
      bool isBackground = vkey.Contains(@"\Background\");
      // On the background verb, %V expands to the folder being viewed. On the folder verb, %1 is
      // the folder that was right-clicked.
      string dirToken = isBackground ? "%V" : "%1";

      using RegistryKey k = Registry.CurrentUser.CreateSubKey(vkey);
      k.SetValue("MUIVerb", $"Finn oppdragsmappe ({hotkeyText})");
      // The ",0" suffix takes the first icon embedded in the program file.
      k.SetValue("Icon", $"\"{ExePath}\",0");
      using RegistryKey cmd = k.CreateSubKey("command");
      cmd.SetValue("", $"\"{ExePath}\" --folder \"{dirToken}\"");
    }
  }

  /// <summary>Rydder opp alle registeroppføringene.</summary>
  public static void RemoveAll() {
    try {
      SetStartWithWindows(false);
      SetExplorerContextMenu(false, "");
    }
    catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException) {
    }
  }

  public static void Apply(UserSettings settings, string hotkeyText) {
    try {
      // Both steps share one try block, so if writing the Run value throws, the menu step is
      // skipped as well.
      SetStartWithWindows(settings.StartWithWindows);
      SetExplorerContextMenu(settings.ExplorerContextMenu, hotkeyText);
    }
    catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException) {
      // No rights to HKCU (unlikely); silent.
    }
  }
}
