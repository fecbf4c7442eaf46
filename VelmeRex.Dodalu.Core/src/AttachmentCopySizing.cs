/*
 * Finds which of the given paths exist but do not map into the project root, so they would have to
 * be copied in. It also sizes paths in bytes and formats those sizes for display. Every path is
 * first resolved with Path.GetFullPath, and blank or unresolvable input is skipped rather than
 * thrown. Measure delegates to MeasureBytes, which sums directory trees recursively, and
 * FormatMegabytes turns byte totals into text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VelmeRex.Dodalu.Core;

public static class AttachmentCopySizing
{
    /// <summary>
    /// One measured path: the resolved full path, its last path segment for display, and its total
    /// size in bytes.
    /// </summary>
    public sealed record Entry(
        string AbsolutePath,
        string DisplayName,
        long Bytes);

    public static IReadOnlyList<string> PathsNeedingCopy(
        string projectRoot,
        IEnumerable<string> absolutePaths)
    {
        var needing = new List<string>();
        foreach (var raw in absolutePaths)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            string resolved;
            try
            {
                resolved = Path.GetFullPath(raw);
            }
            catch
            {
                continue;
            }

            // Paths that do not exist are dropped here, so they are never reported as needing a
            // copy.
            if (!File.Exists(resolved) && !Directory.Exists(resolved))
            {
                continue;
            }

            // The relative path itself is discarded; only whether the mapping succeeds decides
            // inclusion.
            if (!CardAttachmentService.TryGetProjectRelativePath(projectRoot, resolved, out _))
            {
                needing.Add(resolved);
            }
        }

        // Distinct keeps the first spelling of each path in input order, so "C:\A.txt" and
        // "c:\a.txt" appear once.
        return needing
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static IReadOnlyList<Entry> Measure(IEnumerable<string> absolutePaths)
    {
        var entries = new List<Entry>();
        foreach (var raw in absolutePaths)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            string resolved;
            try
            {
                resolved = Path.GetFullPath(raw);
            }
            catch
            {
                continue;
            }

            // Trailing separators are trimmed first so that "C:\data\" yields "data" rather than
            // an empty name.
            var name = Path.GetFileName(resolved.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar));
            // When no name remains, as for a filesystem root, the full path is shown instead.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = resolved;
            }

            // Unlike PathsNeedingCopy, existence is not checked here; a missing path gets an entry
            // with 0 bytes.
            entries.Add(new Entry(resolved, name, MeasureBytes(resolved)));
        }

        return entries;
    }

    public static long MeasureBytes(string absolutePath)
    {
        try
        {
            if (File.Exists(absolutePath))
            {
                return new FileInfo(absolutePath).Length;
            }

            if (!Directory.Exists(absolutePath))
            {
                return 0;
            }

            long total = 0;
            // The search recurses into every subdirectory. A file that fails on its own is
            // skipped, but an exception during enumeration reaches the outer catch, and the
            // directory then reports 0, discarding the partial total.
            foreach (var file in Directory.EnumerateFiles(
                         absolutePath,
                         "*",
                         SearchOption.AllDirectories))
            {
                try
                {
                    total += new FileInfo(file).Length;
                }
                catch
                {
                    // Skip unreadable entries.
                }
            }

            return total;
        }
        catch
        {
            return 0;
        }
    }

    public static string FormatMegabytes(long bytes)
    {
        if (bytes < 0)
        {
            bytes = 0;
        }

        // For example, 52,429 bytes is about 0.05 MB and gives "< 0.1 MB", 0 bytes gives "0.0 MB",
        // 5,242,880 gives "5.0 MB", and 15,728,640 gives "15 MB".
        var megabytes = bytes / (1024.0 * 1024.0);
        if (megabytes < 0.1 && bytes > 0)
        {
            return "< 0.1 MB";
        }

        if (megabytes < 10)
        {
            return $"{megabytes:0.0} MB";
        }

        return $"{megabytes:0} MB";
    }
}
