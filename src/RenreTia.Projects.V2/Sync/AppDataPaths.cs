/*
 * Reads and writes the app's JSON files under LocalApplicationData\RenreTia\Oppdragsmappe.
 */
using System.Text.Json;

namespace RenreTia.Projects.V2;

/// <summary>Appens egne filer (innstillinger, prosjektliste, innloggingscache) under brukerens lokale AppData.</summary>
public static class AppDataPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenreTia", "Oppdragsmappe");

    public static string For(string name) => Path.Combine(Root, name);

    /// <summary>Leser JSON-filen; null når den mangler eller ikke kan leses.</summary>
    public static T? Read<T>(string path) where T : class
    {
        try
        {
            // A missing file throws FileNotFoundException, an IOException, and so gives null; a
            // file containing JSON null also gives null.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Write<T>(string path, T value)
    {
        // Creates the folder first, so the first save on a fresh profile works; unlike Read, write
        // errors are not caught.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
    }
}
