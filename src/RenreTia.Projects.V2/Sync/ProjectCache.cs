/*
 * Persists the last sync time and the project summaries as JSON through AppDataPaths, and starts
 * with an empty cache when reading yields null. Merge folds changed summaries in by their
 * Kind:Number key, and a later entry replaces an earlier one.
 */
using System.Text.Json;

namespace RenreTia.Projects.V2;

public sealed class ProjectCache
{
    public static ProjectCache Load(string? path = null)
        => AppDataPaths.Read<ProjectCache>(path ?? DefaultPath) ?? new ProjectCache();

    public void Save(string? path = null) => AppDataPaths.Write(path ?? DefaultPath, this);

    public DateTimeOffset? LastSync { get; set; }

    public List<ProjectSummary> Items { get; set; } = [];

    public static string DefaultPath => AppDataPaths.For("project-cache.json");

    public void Merge(IEnumerable<ProjectSummary> changed)
    {
        var byKey = Items.ToDictionary(p => p.Key);
        foreach (var project in changed)
        {
            // An update that carries no workspace data keeps the workspace already cached under
            // the same key.
            if (project.Workspace is null && !project.WorkspaceIncluded && byKey.TryGetValue(project.Key, out var old))
                project.Workspace = old.Workspace;
            byKey[project.Key] = project;
        }
        Items = [.. byKey.Values];
    }
}
