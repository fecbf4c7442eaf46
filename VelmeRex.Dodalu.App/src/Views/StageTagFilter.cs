/*
 * Holds a stage's tag filter selection.
 */
using System;
using System.Collections.Generic;

namespace VelmeRex.Dodalu.App.Views;

public sealed class StageTagFilter
{
    /// <summary>
    /// Ids compare ignoring case, so ids differing only in case count once.
    /// </summary>
    public HashSet<string> SelectedTagIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool IncludeUntagged { get; set; }
}
