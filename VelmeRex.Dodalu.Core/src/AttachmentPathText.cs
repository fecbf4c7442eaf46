/*
 * Turns pasted or dropped text into a list of existing filesystem paths on an all-or-nothing
 * basis. Line endings are normalized, and blank lines, lines starting with '#', and the bare words
 * copy, cut and link are dropped. Every remaining line must then resolve through
 * TryResolveExistingPath to an existing file or directory, or the whole result is empty. That
 * resolver accepts quoted paths and file URIs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace VelmeRex.Dodalu.Core;

public static class AttachmentPathText
{
    /// <summary>
    /// Matched against the whole trimmed line and ignoring case, so a line reading "COPY" is
    /// skipped but "copy me" is kept.
    /// </summary>
    private static readonly HashSet<string> IgnoredLines = new(StringComparer.OrdinalIgnoreCase)
    {
        "copy",
        "cut",
        "link",
    };

    public static IReadOnlyList<string> TryParseExistingPaths(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        // CRLF is replaced before lone CR so that each Windows line break becomes one '\n', not
        // two.
        var lines = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');

        var candidateLines = lines
            .Select(line => line.Trim())
            .Where(line => line.Length > 0
                           && !line.StartsWith('#')
                           && !IgnoredLines.Contains(line))
            .ToList();

        if (candidateLines.Count == 0)
        {
            return [];
        }

        var resolved = new List<string>(candidateLines.Count);
        foreach (var candidate in candidateLines)
        {
            // One bad line rejects the entire text. For example, "C:\a.txt" followed by a line
            // "hello" returns an empty list, not just the first path.
            if (!TryResolveExistingPath(candidate, out var absolutePath))
            {
                return [];
            }

            resolved.Add(absolutePath);
        }

        return resolved
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool TryResolveExistingPath(string candidate, out string absolutePath)
    {
        absolutePath = "";
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        // Whitespace is trimmed first, then surrounding double quotes, so "\"C:\My Files\a.txt\""
        // becomes C:\My Files\a.txt.
        var trimmed = candidate.Trim().Trim('"');
        if (trimmed.Length == 0)
        {
            return false;
        }

        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uriCandidate)
            && uriCandidate.IsFile)
        {
            trimmed = Uri.UnescapeDataString(uriCandidate.LocalPath);
        }
        else if (trimmed.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var fileUri) && fileUri.IsFile)
            {
                trimmed = Uri.UnescapeDataString(fileUri.LocalPath);
            }
        }

        try
        {
            // Relative candidates resolve against the process's current directory.
            var resolved = Path.GetFullPath(trimmed);
            if (File.Exists(resolved) || Directory.Exists(resolved))
            {
                absolutePath = resolved;
                return true;
            }
        }
        catch (Exception exception)
            when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // This is reached when the path is well formed but nothing exists there.
        return false;
    }
}
