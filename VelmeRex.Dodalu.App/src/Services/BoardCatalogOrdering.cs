/*
 * Reorders catalog board tiles by the sort mode derived from settings, in ascending or descending
 * direction.
 */
using VelmeRex.Dodalu.App.Models;

namespace VelmeRex.Dodalu.App.Services;

public static class BoardCatalogOrdering
{
    public static IReadOnlyList<BoardTileModel> Apply(
        IReadOnlyList<BoardTileModel> tiles,
        AppSettings settings)
    {
        // With AsArranged, or fewer than two tiles, the same list instance comes back with no
        // copy.
        var sortBy = BoardSortModes.FromSettings(settings.BoardAutoSort, settings.BoardSortBy);
        if (sortBy == BoardSortBy.AsArranged || tiles.Count <= 1)
        {
            return tiles;
        }

        var descending = settings.BoardSortDescending;
        // Tiles lacking a timestamp sort as MinValue, so they come first ascending and last
        // descending; any mode not listed falls back to title order ignoring case.
        IEnumerable<BoardTileModel> ordered = sortBy switch
        {
            BoardSortBy.LastUpdate => OrderBy(tiles, tile => tile.LastActivityUtc ?? DateTimeOffset.MinValue, descending),
            BoardSortBy.Created => OrderBy(tiles, tile => tile.CreatedUtc ?? DateTimeOffset.MinValue, descending),
            BoardSortBy.LastAccess => OrderBy(tiles, tile => tile.LastAccessUtc ?? DateTimeOffset.MinValue, descending),
            _ => OrderBy(tiles, tile => tile.Title, descending, StringComparer.OrdinalIgnoreCase)
        };

        return ordered.ToList();
    }

    /// <summary>
    /// A null comparer means the key type's default ordering; LINQ ordering is stable, so tied
    /// tiles keep their input order.
    /// </summary>
    private static IEnumerable<BoardTileModel> OrderBy<TKey>(
        IEnumerable<BoardTileModel> tiles,
        Func<BoardTileModel, TKey> keySelector,
        bool descending,
        IComparer<TKey>? comparer = null)
        => descending ? tiles.OrderByDescending(keySelector, comparer) : tiles.OrderBy(keySelector, comparer);
}
