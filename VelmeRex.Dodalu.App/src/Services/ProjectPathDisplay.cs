using VelmeRex.Dodalu.Core;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>Presentation helpers for paths that may live in Dodalu local state.</summary>
public static class ProjectPathDisplay
{
  /// <summary>True when <paramref name="path"/> is a registered project Board folder.</summary>
  public static bool IsAppDataBoard(string? path) => DodaluLocalState.IsAppDataBoard(path);

  /// <summary>
  /// Board folder path for UI that should not expose local-state locations.
  /// Registered boards show only the part below the boards root; other paths are unchanged.
  /// </summary>
  public static string Format(string? path)
  {
    if (string.IsNullOrWhiteSpace(path))
    {
      return string.Empty;
    }

    string full;
    try
    {
      // Malformed paths make GetFullPath throw, and the trimmed input is shown as given.
      full = Path.GetFullPath(path.Trim());
    }
    catch
    {
      return path.Trim();
    }

    if (!IsAppDataBoard(full))
    {
      return full;
    }

    string boardsRoot;
    try
    {
      boardsRoot = Path.GetFullPath(DodaluLocalState.BoardsDirectory);
    }
    catch
    {
      return full;
    }

    // Trailing separators are stripped so that prefix.Length + 1 skips exactly one separator.
    // Boards root "C:\B\" with board "C:\B\proj" shows "proj".
    var prefix = boardsRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    // The boards root itself, or anything no longer than it, shows as empty.
    if (full.Length <= prefix.Length)
    {
      return string.Empty;
    }

    return full[(prefix.Length + 1)..];
  }
}
