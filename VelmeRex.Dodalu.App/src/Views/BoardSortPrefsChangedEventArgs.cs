/*
 * Carries a board's auto-sort flag, sort key, direction and optional lock arrangement.
 */
using VelmeRex.Dodalu.App.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed record BoardSortPrefsChangedEventArgs(
    bool AutoSort,
    BoardSortBy SortBy,
    bool Descending,
    IReadOnlyList<string>? LockArrangement = null);
