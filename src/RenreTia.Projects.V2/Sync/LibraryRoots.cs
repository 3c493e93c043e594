/*
 * Holds the settable local root folders for projects, archived projects and offers, each
 * defaulting to a subfolder of one base path.
 */
namespace RenreTia.Projects.V2;

public sealed class LibraryRoots
{
    public const string DefaultBase = "C:\\SP\\VA Visjon AS";

    public string Projects { get; set; } = Path.Combine(DefaultBase, "Oppdrag - N");

    public string Archive { get; set; } = Path.Combine(DefaultBase, "Oppdrag – Arkiv - A");

    public string Offers { get; set; } = Path.Combine(DefaultBase, "Tilbud - T");
}
