/*
 * Reads, deletes and rewrites markdown files given as paths relative to a project root, so their
 * bytes can be held in memory and written back later. Each method that touches disk resolves its
 * path through TryResolveUnderProject and does nothing, or returns null, when the path does not
 * resolve inside the root. Snapshots are keyed by relative path ignoring case, both in capture and
 * in Merge, and file-system errors are swallowed rather than thrown.
 */
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Captures versioned markdown backing files so cards
/// can be hard-removed and restored with full undo/redo fidelity.
/// </summary>
public static class BackingFileSnapshots
{
    /// <summary>
    /// Returns null rather than throwing for a path that fails to resolve, a missing or empty file,
    /// a file over 2 MiB (2,097,152 bytes), or any read error; the snapshot keeps the normalized
    /// relative path, not the caller's input.
    /// </summary>
    public static BackingFileSnapshot? TryRead(string? projectRoot, string? relativePath)
    {
        if (!TryResolveUnderProject(projectRoot, relativePath, out var normalized, out var absolute)
            || !File.Exists(absolute))
        {
            return null;
        }

        try
        {
            var info = new FileInfo(absolute);
            if (info.Length <= 0 || info.Length > 2 * 1024 * 1024)
            {
                return null;
            }

            return new BackingFileSnapshot(normalized, File.ReadAllBytes(absolute));
        }
        catch
        {
            return null;
        }
    }

    public static IReadOnlyList<BackingFileSnapshot> CaptureForState(string? projectRoot, DodaluState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (string.IsNullOrWhiteSpace(projectRoot) || state.Cards.Count == 0)
        {
            return [];
        }

        // Keyed by relative path ignoring case, so cards sharing one backing doc produce a single
        // snapshot, the last one read winning.
        var map = new Dictionary<string, BackingFileSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var card in state.Cards)
        {
            var snapshot = TryRead(projectRoot, card.BackingDoc);
            if (snapshot is not null)
            {
                map[snapshot.RelativePath] = snapshot;
            }
        }

        return map.Values.ToList();
    }

    public static void RestoreAll(string? projectRoot, IReadOnlyList<BackingFileSnapshot> files)
    {
        if (files.Count == 0 || string.IsNullOrWhiteSpace(projectRoot))
        {
            return;
        }

        foreach (var file in files)
        {
            RestoreOne(projectRoot, file);
        }
    }

    public static void RestoreOne(string? projectRoot, BackingFileSnapshot? file)
    {
        // A null snapshot throws, but a path that does not resolve under the root is skipped
        // silently.
        ArgumentNullException.ThrowIfNull(file);
        if (!TryResolveUnderProject(projectRoot, file.RelativePath, out _, out var absolute))
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(absolute);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // Recreates parent folders removed along with the file, so the write does not fail
                // on a missing directory.
                Directory.CreateDirectory(directory);
            }

            File.WriteAllBytes(absolute, file.Utf8Bytes);
        }
        catch
        {
            // Best-effort restore; missing files simply stay absent.
        }
    }

    /// <summary>
    /// Captures any existing backing markdown for <paramref name="backingDoc"/>
    /// before the file is removed.
    /// </summary>
    public static BackingFileSnapshot? DeleteAndCapture(string? projectRoot, string? backingDoc)
    {
        // Reading must come before deleting; swapped, the capture would be null whenever the
        // delete succeeded.
        var snapshot = TryRead(projectRoot, backingDoc);
        Delete(projectRoot, backingDoc);
        return snapshot;
    }

    public static void Delete(string? projectRoot, string? backingDoc)
    {
        if (!TryResolveUnderProject(projectRoot, backingDoc, out _, out var absolute)
            || !File.Exists(absolute))
        {
            return;
        }

        try
        {
            File.Delete(absolute);
        }
        catch
        {
            // Ignore locked or already-removed files.
        }
    }

    /// <summary>
    /// Incoming snapshots replace existing ones with the same path compared ignoring case, e.g.
    /// existing docs/A.md and incoming docs/a.md leave only the incoming one; null inputs count as
    /// empty.
    /// </summary>
    public static IReadOnlyList<BackingFileSnapshot> Merge(
        IReadOnlyList<BackingFileSnapshot>? existing,
        IEnumerable<BackingFileSnapshot>? incoming)
    {
        var merged = new Dictionary<string, BackingFileSnapshot>(StringComparer.OrdinalIgnoreCase);
        if (existing is not null)
        {
            foreach (var file in existing)
            {
                merged[file.RelativePath] = file;
            }
        }

        if (incoming is not null)
        {
            foreach (var file in incoming)
            {
                merged[file.RelativePath] = file;
            }
        }

        return merged.Count == 0 ? [] : merged.Values.ToList();
    }

    private static bool TryResolveUnderProject(
        string? projectRoot,
        string? relativePath,
        out string normalized,
        out string absolute)
    {
        normalized = "";
        absolute = "";
        if (string.IsNullOrWhiteSpace(projectRoot)
            || !BackingDocumentConventions.IsVersionedMarkdownPath(relativePath))
        {
            return false;
        }

        normalized = BackingDocumentConventions.NormalizePath(relativePath!);
        // Trailing separators are trimmed so the prefix check adds exactly one; a root of C:\proj\
        // becomes C:\proj.
        var rootFull = Path.GetFullPath(projectRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        absolute = Path.GetFullPath(Path.Combine(rootFull, normalized.Replace('/', Path.DirectorySeparatorChar)));

        // The separator in the prefix stops sibling folders matching: with root C:\proj,
        // C:\proj2\a.md fails while C:\proj\docs\a.md passes; a path resolving to the root itself
        // also passes.
        return absolute.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || string.Equals(absolute, rootFull, StringComparison.OrdinalIgnoreCase);
    }
}
