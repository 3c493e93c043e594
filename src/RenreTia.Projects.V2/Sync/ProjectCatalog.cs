using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace RenreTia.Projects.V2;

public sealed class ProjectSummary
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public ProjectKind Kind { get; set; }
    public string? Status { get; set; }
    public string? CustomerName { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public Workspace? Workspace { get; set; }
    [JsonIgnore] public bool WorkspaceIncluded { get; set; }

    [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Number : $"{Number} - {Name}";

    /// <summary>Flagg fra Innsikt om at prosjektet er arkivert i SharePoint.</summary>
    public bool? SharepointArchived { get; set; }

    [JsonIgnore] public bool IsArchived => Kind == ProjectKind.Project && (Workspace?.IsArchived == true || SharepointArchived == true);

    [JsonIgnore] public int? Year => ProjectNumbers.YearOf(Number);

    [JsonIgnore] public string Key => $"{Kind}:{Number}";
}

public sealed class Employee
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
}

/// <summary>
/// Holder den lokale prosjektlisten oppdatert mot Innsikt. Første synk henter alt; deretter hentes
/// bare endringer siden forrige synk, med litt overlapp. En fullstendig synk kjøres minst hver uke
/// og fjerner prosjekter som ikke lenger finnes i Innsikt.
/// </summary>
public sealed class ProjectCatalog
{
    /// <summary>
    /// Raised only after a sync has been saved and published; a failed sync throws first.
    /// </summary>
    public event EventHandler? Changed;

    private readonly InnsiktClient client;
    private readonly ProjectLocator locator;
    private readonly string cachePath;
    private ProjectCache cache;
    private readonly SemaphoreSlim syncLock = new(1, 1);
    /// <summary>
    /// Keys already reported this session; guarded with lock because LocateAsync can run
    /// concurrently.
    /// </summary>
    private readonly HashSet<string> reported = [];

    private static readonly TimeSpan FullResyncInterval = TimeSpan.FromDays(7);

    public ProjectCatalog(InnsiktClient client, ProjectLocator locator, string? cachePath = null)
    {
        this.client = client;
        this.locator = locator;
        this.cachePath = cachePath ?? ProjectCache.DefaultPath;
        cache = ProjectCache.Load(this.cachePath);
    }

    /// <summary>
    /// Readers get a snapshot: a sync publishes a new cache object instead of changing the list it
    /// replaces.
    /// </summary>
    public IReadOnlyList<ProjectSummary> Items => Volatile.Read(ref cache).Items;
    public DateTimeOffset? LastSync => Volatile.Read(ref cache).LastSync;

    public ProjectSummary? Find(ProjectKind kind, string number)
        => Items.FirstOrDefault(p => p.Kind == kind && string.Equals(p.Number, number, StringComparison.OrdinalIgnoreCase));

    /// <summary>Kan trygt kalles ofte; overlappende synker kjøres én om gangen.</summary>
    public async Task SyncAsync(bool forceFull = false, CancellationToken ct = default)
    {
        await syncLock.WaitAsync(ct);
        try
        {
            var current = Volatile.Read(ref cache);
            // A full sync runs when forced, never synced, empty, or older than seven days.
            bool full = forceFull
                || current.LastSync is null
                || current.Items.Count == 0
                || DateTimeOffset.UtcNow - current.LastSync > FullResyncInterval;

            // Taken before fetching, so changes made during the fetch fall after the new LastSync
            // and are picked up next time.
            var started = DateTimeOffset.UtcNow;
            // Litt overlapp er defensivt.
            DateTimeOffset? since = full ? null : current.LastSync?.AddMinutes(-5);

            // With LastSync at 12:00, changes since 11:55 are requested; if either fetch throws,
            // the cache stays as it was.
            var projectsTask = client.ListAllAsync(ProjectKind.Project, since, ct);
            var offersTask = client.ListAllAsync(ProjectKind.Offer, since, ct);
            await Task.WhenAll(projectsTask, offersTask);
            var changed = projectsTask.Result.Concat(offersTask.Result).ToList();

            // Copied so the list published to readers is never modified here.
            var next = new ProjectCache { Items = [.. current.Items], LastSync = started };
            next.Merge(changed);

            if (full)
            {
                // Fullstendig gjennomgang: alt som ikke lenger finnes i Innsikt er slettet.
                var keep = changed.Select(p => p.Key).ToHashSet();
                // Only a full result lists everything; an incremental result holds just the
                // changed items.
                next.Items.RemoveAll(p => !keep.Contains(p.Key));
            }

            // Saved before publishing, so a failed save leaves both memory and Changed untouched.
            next.Save(cachePath);
            Volatile.Write(ref cache, next);
        }
        finally
        {
            syncLock.Release();
        }
        // Outside the lock; SemaphoreSlim is not reentrant, so a handler calling SyncAsync must
        // not run while it is held.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Finner mappen på disk. Er den ikke funnet via workspace-metadata, hentes ferske metadata fra
    /// Innsikt før mappen letes etter på nytt. Resultatet meldes tilbake til Innsikt.
    /// </summary>
    public async Task<ProjectLocation> LocateAsync(ProjectSummary project, CancellationToken ct = default)
    {
        var local = locator.Locate(project);
        // Only a folder confirmed by workspace metadata skips the wait; lookup hits and misses
        // first refresh metadata.
        if (local.CanOpenLocally && local.Source == LocationSource.Workspace)
        {
            // Mappen er allerede funnet; metadata oppdateres likevel i bakgrunnen, og Innsikt får
            // vite hvilken mappe som faktisk er brukt.
            _ = Task.Run(() => RefreshWorkspaceAsync(project, CancellationToken.None));
            // The background refresh uses CancellationToken.None so it is not cut short with the
            // caller's token.
            ReportToInnsikt(project, local);
            return local;
        }

        // Network errors are swallowed inside, so the second lookup still runs on existing
        // metadata.
        await RefreshWorkspaceAsync(project, ct);
        var resolved = locator.Locate(project);
        ReportToInnsikt(project, resolved);
        return resolved;
    }

    private async Task RefreshWorkspaceAsync(ProjectSummary project, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(project.Id)) return;
        try
        {
            var fresh = await client.GetWorkspaceAsync(project.Kind, project.Id, ct);
            if (fresh != null)
            {
                // Updates the shared summary in the current cache in place, then persists it.
                project.Workspace = fresh;
                SaveQuietly();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or InnsiktApiException or TaskCanceledException)
        {
            // Frakoblet verktøy kan fremdeles prøve å åpne den lokale mappen i denne økten.
        }
    }

    // Sender bare når vi faktisk har noe å si – finnes prosjektet lokalt, eller biblioteket er synket
    // fullt ut og vi har gitt opp å finne det.
    private void ReportToInnsikt(ProjectSummary project, ProjectLocation location)
    {
        if (string.IsNullOrEmpty(project.Id) || project.Workspace is null) return;
        bool found = location.CanOpenLocally;
        // A miss is reported only once the library roots exist, so a library still downloading is
        // not reported as missing.
        if (!found && !locator.IsLibrarySynced(project)) return;
        // Add both checks and claims the key; it is never removed, so a failed send is not retried
        // this session.
        lock (reported) if (!reported.Add(project.Key)) return; // én gang per økt holder

        // E.g. "…\2021\321019 Bygg" becomes "2021/321019 Bygg".
        string? actual = found ? ProjectLocator.YearAndFolder(location.LocalPath!) : null;
        _ = Task.Run(async () =>
        {
            try { await client.CheckWorkspaceAsync(project.Kind, project.Id, found, actual); }
            catch (Exception ex) when (ex is HttpRequestException or InnsiktApiException or TaskCanceledException) { }
        });
    }

    private void SaveQuietly()
    {
        // Only IOException is ignored; other errors propagate to the caller.
        try { Volatile.Read(ref cache).Save(cachePath); } catch (IOException) { }
    }
}
