/*
 * Tests ProjectCatalog against StubServer. One test checks that sync fills a cache file and later
 * takes only changes, and another that a request without a key fails with 401. A third checks that
 * LocateAsync finds folders from workspace data or by number lookup, and reports its first find
 * back to the server once.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace RenreTia.Projects.V2.Tests;

public class CatalogTests
{
    /// <summary>
    /// The roots are only used as path strings; the third test fakes the file system beneath them.
    /// </summary>
    private static readonly LibraryRoots Roots = new() { Projects = @"C:\SP\N", Archive = @"C:\SP\A", Offers = @"C:\SP\T" };

    [Fact]
    public async Task Sync_FillsCache_ThenTakesOnlyChanges_AndFullSyncDropsRemoved()
    {
        await using var server = await StubServer.StartAsync();
        var cache = StubServer.TempFile();
        var catalog = server.Catalog(new ProjectLocator(Roots), cache);

        await catalog.SyncAsync();
        // Five numbers across both kinds, and T21003 must come back as an Offer.
        Assert.Equal(["321019", "322005", "323001", "324002", "T21003"], catalog.Items.Select(p => p.Number).Order());
        Assert.Equal(ProjectKind.Offer, catalog.Items.Single(p => p.Number == "T21003").Kind);

        // Frakoblet: en ny katalog på samme cache viser listen uten server.
        var offline = new ProjectCatalog(new InnsiktClient(new InnsiktOptions { BaseUrl = "http://127.0.0.1:9" }), new ProjectLocator(Roots), cache);
        // This catalog never syncs, so its five items can only come from the cache the first
        // catalog wrote.
        Assert.Equal(5, offline.Items.Count);

        // Item 0 gets a new name, a fresh updated_at and no workspace; item 1 changes its name but
        // keeps its date, so a changes-only sync should pick up only item 0.
        var projects = server.Stub.Items["projects"];
        projects[0]["name"] = "Vannledning Storgata 2";
        projects[0]["updated_at"] = DateTimeOffset.UtcNow;
        projects[0].Remove("workspace");
        projects[1]["name"] = "Endret uten ny dato";
        await catalog.SyncAsync();
        var changed = catalog.Find(ProjectKind.Project, "321019")!;
        Assert.Equal("Vannledning Storgata 2", changed.Name);
        // The item's workspace must survive even though the changed item arrived without one.
        Assert.NotNull(changed.Workspace?.LocalPath);
        // The old name shows the second sync asked only for changes since the first.
        Assert.Equal("Pumpestasjon Nord", catalog.Find(ProjectKind.Project, "322005")!.Name);

        projects.RemoveAt(3);
        // A full sync drops the removed item and now also picks up item 1's undated rename.
        await catalog.SyncAsync(forceFull: true);
        Assert.Null(catalog.Find(ProjectKind.Project, "324002"));
        Assert.Equal("Endret uten ny dato", catalog.Find(ProjectKind.Project, "322005")!.Name);
    }

    [Fact]
    public async Task Sync_WithoutKey_IsUnauthorized()
    {
        await using var server = await StubServer.StartAsync();
        // key: null makes the catalog send no key, and the 401 reply surfaces as
        // InnsiktApiException.
        var catalog = server.Catalog(new ProjectLocator(Roots), StubServer.TempFile(), key: null);

        var error = await Assert.ThrowsAsync<InnsiktApiException>(() => catalog.SyncAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, error.Status);
    }

    [Fact]
    public async Task Locate_ByLocalPath_LogicalPath_AndYearFolder_ReportsOnce()
    {
        // 324002 is expected at folders[5], not at the 3240021 folder that shares its prefix.
        string[] folders =
        [
            @"C:\SP\N\2021\321019 Vannledning Storgata",
            Path.Combine(Roots.Archive, "2022", "322005 Pumpestasjon Nord"),
            Path.Combine(Roots.Archive, "2023", "323001 Renseanlegg Sør"),
            Path.Combine(Roots.Offers, "2021", "T21003 Overvannsplan"),
            Path.Combine(Roots.Projects, "2024", "3240021 Annet oppdrag"),
            Path.Combine(Roots.Projects, "2024", "324002 Ledningsnett Vest"),
        ];
        // Every folder and its year folder count as existing; the listing callback returns folders
        // in dir whose names start with the pattern minus its trailing '*'.
        var dirs = folders.Concat(folders.Select(f => Path.GetDirectoryName(f)!)).ToHashSet();
        var locator = new ProjectLocator(Roots, dirs.Contains,
            (dir, pattern) => folders.Where(f => Path.GetDirectoryName(f) == dir && Path.GetFileName(f).StartsWith(pattern.TrimEnd('*'))));
        await using var server = await StubServer.StartAsync();
        var catalog = server.Catalog(locator, StubServer.TempFile());
        await catalog.SyncAsync();

        foreach (var (number, folder, source) in new[]
        {
            ("321019", folders[0], LocationSource.Workspace),
            ("322005", folders[1], LocationSource.Workspace),
            ("323001", folders[2], LocationSource.Workspace),
            ("T21003", folders[3], LocationSource.Workspace),
            ("324002", folders[5], LocationSource.FolderLookup),
        })
        {
            // The kind is taken from the number itself through ProjectNumbers.KindOf.
            var location = await catalog.LocateAsync(catalog.Find(ProjectNumbers.KindOf(number)!.Value, number)!);
            Assert.Equal((folder, true, source), (location.LocalPath, location.CanOpenLocally, location.Source));
        }

        var project = catalog.Find(ProjectKind.Project, "321019")!;
        // Waits up to about five seconds, 50 times 100 ms, for the check on id p1 posted by the
        // earlier locate; the extra LocateAsync must not post a second one.
        for (int i = 0; i < 50 && !Checks(server, "p1").Any(); i++) await Task.Delay(100);
        await catalog.LocateAsync(project);
        var check = Assert.Single(Checks(server, "p1"));
        Assert.True((bool)check["found"]!);
        // actual_path is the year folder and project folder joined with '/', for example from
        // C:\SP\N\2021\321019 Vannledning Storgata.
        Assert.Equal("2021/321019 Vannledning Storgata", (string?)check["actual_path"]);
    }

    /// <summary>
    /// Locks on the stub because the server adds checks from its request threads under the same
    /// lock.
    /// </summary>
    private static List<JsonObject> Checks(StubServer server, string id)
    {
        lock (server.Stub) return server.Stub.Checks.Where(c => (string?)c["id"] == id).ToList();
    }
}
