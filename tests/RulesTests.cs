/*
 * Checks the project-number rules by example: finding a number in text and paths, mapping a typed
 * prefix to a tab, locating project folders under the library roots, ranking search hits, and
 * saving the recent list. The recent-list test writes a fresh temp file and reads it back through
 * a second instance.
 */
namespace RenreTia.Projects.V2.Tests;

public class RulesTests
{
    /// <summary>
    /// Digits glued on either side reject a match, and a lowercase offer number comes back
    /// upper-cased.
    /// </summary>
    [Theory]
    [InlineData("Oppdrag \"321019\" - Utforsker", "321019")]
    [InlineData(@"C:\SP\T\2021\t21003 Overvannsplan", "T21003")]
    [InlineData("3210190 Vannledning", null)]
    [InlineData("A321019", null)]
    public void TryFind_AcceptsNoDigitsGluedOn(string text, string? expected)
    {
        Assert.Equal(expected != null, ProjectNumbers.TryFind(text, out var number));
        Assert.Equal(expected, number);
    }

    /// <summary>
    /// Rows fail on a single digit, a non-digit, or seven digits.
    /// </summary>
    [Theory]
    [InlineData("32", ProjectKind.Project)]
    [InlineData("t21", ProjectKind.Offer)]
    [InlineData("3", null)]
    [InlineData("T2a", null)]
    [InlineData("3210191", null)]
    public void KindOfPrefix_SwitchesTabOnlyForNumbersUnderWay(string text, ProjectKind? expected)
        => Assert.Equal(expected, ProjectNumbers.KindOfPrefix(text));

    [Fact]
    public void TryFindProjectInPath_NeedsRootYearAndOwnFolder()
    {
        var locator = new ProjectLocator(new LibraryRoots { Projects = @"C:\SP\N", Archive = @"C:\SP\A", Offers = @"C:\SP\T" });

        Assert.True(locator.TryFindProjectInPath(@"C:\SP\A\2022\322005 Pumpestasjon Nord\Tegninger\", out var number, out _));
        Assert.Equal("322005", number);
        // A seven-digit folder name fails, and so does a path outside every root.
        Assert.False(locator.TryFindProjectInPath(@"C:\SP\N\2021\3210190 Annet", out _, out _));
        Assert.False(locator.TryFindProjectInPath(@"D:\Annet\2021\321019 Vannledning", out _, out _));
        Assert.True(ProjectLocator.IsFolderFor("321019-Vannledning", "321019"));
        Assert.False(ProjectLocator.IsFolderFor("3210191", "321019"));
    }

    [Fact]
    public void Search_AllWordsMustMatch_NumberPrefixFirst_NewestFirst_Capped()
    {
        ProjectSummary[] items =
        [
            new() { Number = "321019", Name = "Vannledning Storgata", CustomerName = "Bergen kommune" },
            new() { Number = "323001", Name = "Renseanlegg Sør", CustomerName = "Bergen kommune" },
            new() { Number = "324002", Name = "Ledningsnett 321", CustomerName = "Bærum kommune" },
        ];
        string[] Numbers(string query, int max = 10) => ProjectSearch.Search(items, query, max).Select(p => p.Number).ToArray();

        // Matching ignores case, and the higher number 323001 comes before 321019.
        Assert.Equal(["323001", "321019"], Numbers("BERGEN kommune"));
        Assert.Equal(["321019"], Numbers("bergen vann"));
        // 321019 starts with the query, so it leads; 324002 matches only through its name.
        Assert.Equal(["321019", "324002"], Numbers("321"));
        // With a cap of one, only the highest of three matches remains.
        Assert.Equal(["324002"], Numbers("kommune", 1));
    }

    [Fact]
    public void Recent_NewestFirst_OncePerProject_Saved()
    {
        var path = StubServer.TempFile();
        var recent = new RecentProjects(path);
        recent.Add(new ProjectSummary { Kind = ProjectKind.Project, Number = "321019", Name = "Vannledning" });
        recent.Add(new ProjectSummary { Kind = ProjectKind.Offer, Number = "T21003", Name = "Overvannsplan" });
        recent.Add(new ProjectSummary { Kind = ProjectKind.Project, Number = "321019", Name = "Vannledning" });

        // Re-adding 321019 moves it to the front instead of duplicating it.
        Assert.Equal(["321019", "T21003"], new RecentProjects(path).Entries.Select(e => e.Number));
    }
}
