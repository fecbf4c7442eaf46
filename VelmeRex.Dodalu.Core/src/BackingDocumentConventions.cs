using System;
using System.IO;

namespace VelmeRex.Dodalu.Core;

public static class BackingDocumentConventions
{
    /// <summary>
    /// True only for a relative ".md" path that does not climb out with ".." and is not under
    /// ".dodalu/"; backslashes count as slashes.
    /// </summary>
    public static bool IsVersionedMarkdownPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var normalized = NormalizePath(path);
        return normalized.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
               && !normalized.StartsWith(".dodalu/", StringComparison.OrdinalIgnoreCase)
               && !normalized.StartsWith("../", StringComparison.Ordinal)
               && !normalized.Contains("/../", StringComparison.Ordinal)
               && !Path.IsPathRooted(normalized);
    }

    public static string NormalizePath(string path)
        => path.Trim().Replace('\\', '/');

    /// <summary>
    /// True for a versioned markdown path kept in a folder of its own name, such as
    /// "docs/cards/00012/00012.md", where the folder holds the spec and its files together.
    /// </summary>
    public static bool IsOrganizeSubfolderPath(string? path)
    {
        if (path is null || !IsVersionedMarkdownPath(path))
        {
            return false;
        }

        var segments = NormalizePath(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length >= 2
               && string.Equals(segments[^2], Path.GetFileNameWithoutExtension(segments[^1]), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the backing path names a folder (a trailing slash or no extension) rather than a file.</summary>
    public static bool IsFolderBacking(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var normalized = NormalizePath(path);
        return normalized.EndsWith('/') || string.IsNullOrEmpty(Path.GetExtension(normalized));
    }
}
