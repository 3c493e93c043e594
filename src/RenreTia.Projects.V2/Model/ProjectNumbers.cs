using System.Text.RegularExpressions;

namespace RenreTia.Projects.V2;

public enum ProjectKind { Project, Offer }

/// <summary>Where a project's local folder was found.</summary>
public enum LocationSource { Workspace, FolderLookup, None }

public static partial class ProjectNumbers
{
    /// <summary>
    /// Exactly six digits starting with 3, e.g. 321019; anchored, so surrounding spaces or extra
    /// digits fail.
    /// </summary>
    [GeneratedRegex(@"^3\d{5}$")] private static partial Regex ProjectNumberRegex();
    /// <summary>
    /// Case-insensitive, so "t21003" counts as an offer; Normalize upper-cases it for storage.
    /// </summary>
    [GeneratedRegex(@"^T\d{5}$", RegexOptions.IgnoreCase)] private static partial Regex OfferNumberRegex();

    /// <summary>Prosjektnummer er 3 + YY + NNN (f.eks. 321019); tilbudsnummer er T + YY + NNN (T21003).</summary>
    public static bool IsProjectNumber(string? value) => value != null && ProjectNumberRegex().IsMatch(value);

    public static bool IsOfferNumber(string? value) => value != null && OfferNumberRegex().IsMatch(value);

    /// <summary>
    /// Returns null for anything else, including untrimmed text, since both patterns are anchored.
    /// </summary>
    public static ProjectKind? KindOf(string? number) => IsProjectNumber(number) ? ProjectKind.Project : IsOfferNumber(number) ? ProjectKind.Offer : null;

    public static string Normalize(string number) => number.Trim().ToUpperInvariant();

    /// <summary>Fullt årstall (2000 + YY).</summary>
    public static int? YearOf(string? number) => KindOf(number) != null ? 2000 + int.Parse(number.AsSpan(1, 2)) : null;

    /// <summary>Er teksten PÅ VEI til å bli (eller er) et prosjekt- eller tilbudsnummer – så
    /// skriftfilteret kan holde listen kort mens søket bygges opp.</summary>
    public static ProjectKind? KindOfPrefix(string? text)
    {
        // More than six characters can never grow into a valid number.
        if (string.IsNullOrEmpty(text) || text.Length > 6) return null;
        // A lone "T" or "3" is not yet a prefix; at least one digit is needed, e.g. "t2" gives
        // Offer.
        if (text[0] is 'T' or 't' && text.Length >= 2 && text.Skip(1).All(char.IsAsciiDigit)) return ProjectKind.Offer;
        if (text[0] == '3' && text.Length >= 2 && text.All(char.IsAsciiDigit)) return ProjectKind.Project;
        return null;
    }

    /// <summary>Used when parsing free text (window titles, paths). Quote marks and slashes around a
    /// number are fine, but digits are never accepted glued to a longer number.</summary>
    [GeneratedRegex(@"(?<![\dA-Za-z])(3\d{5}|[Tt]\d{5})(?![\d])")]
    private static partial Regex AnyNumberRegex();

    /// <summary>
    /// Takes only the first match, upper-cased: "…/t21003 Bygg" yields "T21003".
    /// </summary>
    public static bool TryFind(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? number)
    {
        number = null;
        if (string.IsNullOrEmpty(text)) return false;
        var match = AnyNumberRegex().Match(text);
        if (!match.Success) return false;
        number = Normalize(match.Value);
        return true;
    }

    /// <summary>
    /// Distinct runs after normalizing, so "t21003" and "T21003" collapse to one entry, in order of
    /// first appearance.
    /// </summary>
    public static IReadOnlyList<string> FindAll(string? text)
        => string.IsNullOrEmpty(text)
            ? []
            : AnyNumberRegex().Matches(text).Select(m => Normalize(m.Value)).Distinct().ToList();
}
