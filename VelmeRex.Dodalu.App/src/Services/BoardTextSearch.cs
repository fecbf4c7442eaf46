/*
 * Tests cards and markdown against a search query by case-insensitive substring match. Each check
 * trims the query first and treats an empty result as matching everything; CardMatches learns of
 * document matches only through a set of card ids the caller supplies.
 */
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>Client-side substring filtering for the active catalog tab.</summary>
public static class BoardTextSearch
{
    /// <summary>
    /// Null becomes empty and surrounding whitespace is dropped, so "  " counts as no query.
    /// </summary>
    public static string NormalizeQuery(string? query) => (query ?? string.Empty).Trim();

    public static bool HasQuery(string? query) => NormalizeQuery(query).Length > 0;

    public static bool MatchesCardText(CardRecord card, string query)
    {
        var normalized = NormalizeQuery(query);
        if (normalized.Length == 0)
        {
            return true;
        }

        return Contains(card.Title, normalized) || Contains(card.Summary, normalized);
    }

    public static bool MatchesDocument(string? markdown, string query)
    {
        var normalized = NormalizeQuery(query);
        return normalized.Length == 0 || Contains(markdown, normalized);
    }

    /// <summary>Matches title, summary, or an already-known markdown card (cheap fast path).</summary>
    public static bool CardMatches(
        CardRecord card,
        string query,
        bool includeDocs,
        IReadOnlySet<string>? docMatchCardIds)
    {
        var normalized = NormalizeQuery(query);
        if (normalized.Length == 0)
        {
            return true;
        }

        if (MatchesCardText(card, normalized))
        {
            return true;
        }

        // Consulted only when includeDocs is true and the set is non-null.
        return includeDocs && docMatchCardIds is not null && docMatchCardIds.Contains(card.Id);
    }

    /// <summary>
    /// Null or empty text never matches; "Roadmap" matches the query "road".
    /// </summary>
    private static bool Contains(string? haystack, string needle)
        => !string.IsNullOrEmpty(haystack)
           && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
