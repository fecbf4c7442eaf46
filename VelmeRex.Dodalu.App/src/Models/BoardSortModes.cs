/*
 * Converts board sort modes between the enum, their stored text and their menu labels. Each
 * conversion first passes through Normalize, so an integer cast to BoardSortBy that names no
 * member acts as AsArranged. Parse reads stored or typed text leniently, and ToStorage writes
 * spellings that Parse reads back to the same value.
 */
using System;

namespace VelmeRex.Dodalu.App.Models;

public static class BoardSortModes
{
    public static readonly BoardSortBy[] All =
    {
        BoardSortBy.AsArranged,
        BoardSortBy.LastAccess,
        BoardSortBy.LastUpdate,
        BoardSortBy.Created,
        BoardSortBy.Name,
    };

    /// <summary>
    /// Enum.IsDefined rejects values such as (BoardSortBy)99 that a cast can produce.
    /// </summary>
    public static BoardSortBy Normalize(BoardSortBy value) =>
        Enum.IsDefined(value) ? value : BoardSortBy.AsArranged;

    public static bool IsAutoSort(BoardSortBy value) => Normalize(value) != BoardSortBy.AsArranged;

    /// <summary>
    /// Matching ignores case, so "MRU" gives LastAccess and "Title" gives Name; null, blank or
    /// unknown text gives AsArranged.
    /// </summary>
    public static BoardSortBy Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || Matches(value, "asArranged", "as-arranged", "arranged", "manual"))
            return BoardSortBy.AsArranged;
        if (Matches(value, "lastaccess", "last-access", "access", "mru"))
            return BoardSortBy.LastAccess;
        if (Matches(value, "lastupdate", "last-update", "updated"))
            return BoardSortBy.LastUpdate;
        if (Matches(value, "created", "create", "creation"))
            return BoardSortBy.Created;
        if (Matches(value, "name", "title"))
            return BoardSortBy.Name;
        return BoardSortBy.AsArranged;
    }

    /// <summary>
    /// Once auto-sort is on, text that does not name a real mode falls back to Name: (true,
    /// "bogus") gives Name, and (false, "name") gives AsArranged.
    /// </summary>
    public static BoardSortBy FromSettings(bool autoSort, string sortBy)
    {
        if (!autoSort)
            return BoardSortBy.AsArranged;
        var parsed = Parse(sortBy);
        return parsed != BoardSortBy.AsArranged ? parsed : BoardSortBy.Name;
    }

    public static string ToStorage(BoardSortBy value) => Normalize(value) switch
    {
        BoardSortBy.LastAccess => "lastAccess",
        BoardSortBy.LastUpdate => "lastUpdate",
        BoardSortBy.Created => "created",
        BoardSortBy.Name => "name",
        _ => "asArranged",
    };

    public static string DisplayName(BoardSortBy value) => Normalize(value) switch
    {
        BoardSortBy.LastAccess => "By Last Access",
        BoardSortBy.LastUpdate => "By Last Update",
        BoardSortBy.Created => "By Creation",
        BoardSortBy.Name => "By Name",
        _ => "As Arranged",
    };

    /// <summary>
    /// Compares ordinally and ignores case, returning true on the first alias that matches.
    /// </summary>
    private static bool Matches(string value, params string[] aliases)
    {
        foreach (var alias in aliases)
        {
            if (string.Equals(value, alias, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
