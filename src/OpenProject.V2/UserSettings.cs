/*
 * Stores the user's settings as JSON under AppData, with a default for every property. Load falls
 * back to all defaults when the file is missing or unreadable, and Save writes the whole object
 * back.
 */
using RenreTia.Projects.V2;

namespace OpenProject.V2;

/// <summary>Brukerens innstillinger, lagret i AppData.</summary>
public sealed class UserSettings {
  private static string FilePath => AppDataPaths.For("settings.json");

  public string Hotkey { get; set; } = "Ctrl+Alt+O";

  public string OffersHotkey { get; set; } = "Ctrl+Alt+T";

  public bool StartWithWindows { get; set; } = true;

  public bool ReuseExplorerWindow { get; set; } = true;

  public bool ExplorerContextMenu { get; set; } = true;

  public LibraryRoots Roots { get; set; } = new();

  public static UserSettings Load() => AppDataPaths.Read<UserSettings>(FilePath) ?? new UserSettings();

  public void Save() => AppDataPaths.Write(FilePath, this);
}
