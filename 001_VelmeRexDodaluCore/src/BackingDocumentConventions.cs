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
}
