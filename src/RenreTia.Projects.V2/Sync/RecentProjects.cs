/*
 * Keeps up to ten recently opened projects and offers, newest first, in recent.json under AppData
 * unless another path is given. Add moves a project opened again to the front and saves the whole
 * list each time.
 */
namespace RenreTia.Projects.V2;

public sealed record RecentEntry(ProjectKind Kind, string Number, string Name);

/// <summary>Nylig åpnede oppdrag og tilbud, nyeste først, lagret mellom øktene.</summary>
public sealed class RecentProjects
{
    private const int MaxEntries = 10;
    private readonly string path;
    private readonly List<RecentEntry> entries;

    public RecentProjects(string? path = null)
    {
        this.path = path ?? AppDataPaths.For("recent.json");
        entries = AppDataPaths.Read<List<RecentEntry>>(this.path) ?? [];
    }

    public IReadOnlyList<RecentEntry> Entries => entries;

    public void Add(ProjectSummary project)
    {
        // Duplicates match on kind and number, ignoring case, so the same number as a project and
        // as an offer stays as two entries.
        entries.RemoveAll(e => e.Kind == project.Kind && string.Equals(e.Number, project.Number, StringComparison.OrdinalIgnoreCase));
        entries.Insert(0, new RecentEntry(project.Kind, project.Number, project.Name));
        // For example, with ten entries a new eleventh one goes in at index 0 and the oldest, now
        // at index 10, is dropped.
        if (entries.Count > MaxEntries) entries.RemoveRange(MaxEntries, entries.Count - MaxEntries);
        AppDataPaths.Write(path, entries);
    }
}
