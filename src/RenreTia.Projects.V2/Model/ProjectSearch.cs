namespace RenreTia.Projects.V2;

/// <summary>Søk på nummer, navn eller kunde (flere ord = alle må treffe).</summary>
public static class ProjectSearch
{
    public static IReadOnlyList<ProjectSummary> Search(IEnumerable<ProjectSummary> items, string query, int max)
    {
        // An empty or all-space query gives no words, so All is true and every item matches, up to
        // max.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return items
            .Where(p => words.All(w => Has(p.Number, w) || Has(p.Name, w) || Has(p.CustomerName, w)))
            // Nummer som starter med søket først, ellers nyeste nummer først.
            .OrderByDescending(p => words.Any(w => p.Number.StartsWith(w, StringComparison.OrdinalIgnoreCase)))
            .ThenByDescending(p => p.Number, StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .ToList();
    }

    /// <summary>
    /// A null field never matches.
    /// </summary>
    private static bool Has(string? text, string word) => text?.Contains(word, StringComparison.OrdinalIgnoreCase) == true;
}
