/*
 * Resolves where a project's folder lives on disk. It tries, in order, the workspace's reported
 * local path, then its logical path mapped onto the local library roots, then a search of year
 * folders under the roots. Disk access goes through two injected delegates, wrapped so that IO and
 * access errors count as a missing folder. The class also checks whether the roots exist and
 * recognises project folders inside a given path.
 */
namespace RenreTia.Projects.V2;

/// <summary>
/// A LocalPath may be present while Exists is false, carrying the mapped path where the folder was
/// expected.
/// </summary>
public sealed record ProjectLocation(
    string? LocalPath,
    bool Exists,
    string? WebUrl,
    LocationSource Source,
    bool IsArchived)
{
    public bool CanOpenLocally => LocalPath != null && Exists;
}

public sealed class ProjectLocator
{
    private readonly LibraryRoots roots;
    private readonly Func<string, bool> directoryExists;
    private readonly Func<string, string, IEnumerable<string>> enumerateDirectories;

    public ProjectLocator(LibraryRoots roots)
        : this(roots, Directory.Exists, (dir, pattern) => Directory.EnumerateDirectories(dir, pattern))
    {
    }

    public ProjectLocator(LibraryRoots roots, Func<string, bool> directoryExists,
        Func<string, string, IEnumerable<string>> enumerateDirectories)
    {
        this.roots = roots;
        this.directoryExists = directoryExists;
        this.enumerateDirectories = enumerateDirectories;
    }

    public LibraryRoots Roots => roots;

    public ProjectLocation Locate(ProjectSummary project)
    {
        var ws = project.Workspace;
        var archived = project.IsArchived;
        if (ws?.IsUnavailable == true)
            return new ProjectLocation(null, false, ws.Url, LocationSource.None, archived);

        var reported = ws?.LocalPath?.Trim().TrimEnd('\\', '/');
        if (!string.IsNullOrEmpty(reported) && SafeExists(reported))
            return new ProjectLocation(reported, true, ws?.Url, LocationSource.Workspace, archived);

        var mapped = MapLogicalPath(project.Kind, ws, archived);
        if (mapped != null && SafeExists(mapped))
            return new ProjectLocation(mapped, true, ws?.Url, LocationSource.Workspace, archived);

        // The year-folder search can find the folder under the archive root for a project that is
        // not archived, so a hit there also sets the result's archived flag.
        var found = LookupInYearFolder(project, out var archivePath);
        if (found != null)
            return new ProjectLocation(found, true, ws?.Url, LocationSource.FolderLookup, archived || archivePath);

        // When nothing exists, the mapped path, if any, is still returned with Exists false and
        // source Workspace.
        return new ProjectLocation(mapped, false, ws?.Url, mapped == null ? LocationSource.None : LocationSource.Workspace, archived);
    }

    /// <summary>Oversetter Innsikts logiske sti (eller drive-stien) til en sti under riktig lokal
    /// bibliotekrot. Tilbud ligger alltid under tilbudsroten; arkiverte prosjekter og stier på
    /// stasjon «A:» legges under arkivroten.</summary>
    public string? MapLogicalPath(ProjectKind kind, Workspace? ws, bool archived = false)
    {
        // LogicalPath wins unless it is empty after trimming, and DriveItemPath is the fallback.
        var path = ws?.LogicalPath?.Trim() is { Length: > 0 } l ? l : ws?.DriveItemPath?.Trim();
        if (string.IsNullOrEmpty(path)) return null;

        var normalized = path.Replace('\\', '/');
        string rest;
        char? drive = null;
        // A leading drive letter is split off and uppercased, so "a:/2021/321019 X" gives drive
        // 'A' and rest "2021/321019 X".
        if (normalized.Length >= 2 && normalized[1] == ':' && char.IsLetter(normalized[0]))
        {
            drive = char.ToUpperInvariant(normalized[0]);
            rest = normalized[2..].TrimStart('/');
        }
        else
        {
            rest = normalized.TrimStart('/');
        }

        // ws is non-null here, because a null workspace gives a null path and returns above.
        var root = RootFor(kind, archived || ws!.IsArchived, drive);
        var parts = rest.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Empty segments are dropped, so a path made only of a drive or slashes maps to null.
        return parts.Length == 0 ? null : Path.Combine([root, .. parts]);
    }

    /// <summary>
    /// Offers ignore the archive flag and the drive. A project goes under the archive root when it
    /// is archived or its path was on drive A.
    /// </summary>
    private string RootFor(ProjectKind kind, bool archived, char? drive)
    {
        if (kind == ProjectKind.Offer) return roots.Offers;
        return archived || drive == 'A' ? roots.Archive : roots.Projects;
    }

    // Siste utvei: let i årsmappen under begge røtter, siden mappen kan være flyttet til arkivet
    // selv om prosjektet fremdeles er aktivt i Innsikt.
    private string? LookupInYearFolder(ProjectSummary project, out bool foundInArchive)
    {
        foundInArchive = false;
        // Year comes from a valid project or offer number, so an unrecognised number means no
        // search.
        if (project.Year is not int year) return null;

        // Offers search only the offer root. Archived projects try the archive root first and
        // other projects try the project root first, and the first hit wins.
        IEnumerable<(string Root, bool Archive)> search = project.Kind == ProjectKind.Offer
            ? [(roots.Offers, false)]
            : project.IsArchived
                ? [(roots.Archive, true), (roots.Projects, false)]
                : [(roots.Projects, false), (roots.Archive, true)];

        foreach (var (root, archive) in search)
        {
            var yearDir = Path.Combine(root, year.ToString());
            if (!SafeExists(yearDir)) continue;
            // The wildcard narrows the listing, and IsFolderFor then rejects names where the
            // number runs on into more digits.
            var folder = SafeEnumerate(yearDir, project.Number + "*")
                .FirstOrDefault(d => IsFolderFor(Path.GetFileName(d), project.Number));
            if (folder != null) { foundInArchive = archive; return folder; }
        }
        return null;
    }

    /// <summary>Er biblioteket synket nok til å konkludere om hvor mappen ligger?
    /// Uten dette ville vi meldt om at alle nye prosjekter mangler mens biblioteket ennå lastes ned.</summary>
    public bool IsLibrarySynced(ProjectSummary project)
        => project.Kind == ProjectKind.Offer
            ? SafeExists(roots.Offers)
            : SafeExists(roots.Projects) && SafeExists(roots.Archive);

    /// <summary>
    /// Returns the last two backslash-separated segments joined by '/': "C:\Root\2021\321019 X"
    /// gives "2021/321019 X". A path with no backslash comes back unchanged.
    /// </summary>
    public static string YearAndFolder(string localPath)
    {
        var parts = localPath.TrimEnd('\\').Split('\\');
        return parts.Length < 2 ? localPath : $"{parts[^2]}/{parts[^1]}";
    }

    // Mappenavnet må starte med nummeret og ikke fortsette med et siffer: «3210190» hører ikke til 321019.
    internal static bool IsFolderFor(string folderName, string number)
        => folderName.StartsWith(number, StringComparison.OrdinalIgnoreCase)
            && (folderName.Length == number.Length || !char.IsDigit(folderName[number.Length]));

    /// <summary>Finner «&lt;Fullt år&gt;/&lt;nummer&gt;* …»-mappen et prosjektnummer ligger i.</summary>
    public bool TryFindProjectInPath(string path, out string number, out string projectFolder)
    {
        number = "";
        projectFolder = "";
        if (string.IsNullOrWhiteSpace(path)) return false;
        var p = path.TrimEnd('\\');

        foreach (var root in new[] { roots.Projects, roots.Archive, roots.Offers })
        {
            // The appended backslash keeps a root from matching a sibling folder whose name only
            // starts with the root's name.
            var rootPrefix = root.TrimEnd('\\') + "\\";
            if (!p.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) continue;
            var rest = p[rootPrefix.Length..].Split('\\');
            // Expects root\year\folder\…: the year segment is not checked, and the folder segment
            // must start with a number. "<Projects>\2021\321019 Bridge\Docs" gives number 321019
            // and folder "<Projects>\2021\321019 Bridge".
            if (rest.Length >= 2 && ProjectNumbers.TryFind(rest[1], out var n) && IsFolderFor(rest[1], n))
            {
                number = n;
                projectFolder = Path.Combine(root, rest[0], rest[1]);
                return true;
            }
        }
        return false;
    }

    private bool SafeExists(string path)
    {
        try { return directoryExists(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private IEnumerable<string> SafeEnumerate(string dir, string pattern)
    {
        // ToList runs the enumeration inside the try, so errors from a lazy sequence are caught
        // here rather than later.
        try { return enumerateDirectories(dir, pattern).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }
}
