/*
 * Keeps a small history of wallpaper images: each remembered image is copied into a wallpapers
 * folder under a name derived from a SHA-256 of its bytes, and a history.json index records each
 * copy's id, file name, display mode and last use, plus a default mode for the built-in wallpaper.
 * The methods that use the index reload it from disk under _gate, and changes are written back
 * through a temp file. Entries whose copy has vanished are pruned, and RememberAsync and TouchMode
 * keep only the MaxRecent most recently used entries. The DefaultEntryId sentinel routes mode
 * reads and writes to DefaultMode instead of an entry.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Services;

public sealed class WallpaperHistoryEntry
{
    public string Id { get; set; } = "";

    public string FileName { get; set; } = "";

    /// <summary>
    /// Entries default to fit while the default wallpaper's mode starts as tile; modes pass through
    /// WallpaperModes.Normalize when set or read.
    /// </summary>
    public string Mode { get; set; } = "fit";

    public DateTimeOffset LastUsedUtc { get; set; }
}

internal sealed class WallpaperHistoryState
{
    public List<WallpaperHistoryEntry> Entries { get; set; } = [];

    public string DefaultMode { get; set; } = "tile";
}

public sealed class WallpaperHistoryService
{
    public const int MaxRecent = 5;
    public const string DefaultEntryId = "__default__";

    /// <summary>
    /// CamelCase naming gives index keys such as entries, defaultMode, fileName and lastUsedUtc.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _root;
    private readonly object _gate = new();

    public WallpaperHistoryService()
        : this(DodaluLocalState.Root)
    {
    }

    public WallpaperHistoryService(string localStateRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localStateRoot);
        _root = localStateRoot;
    }

    public string HistoryDirectory => Path.Combine(_root, "wallpapers");

    public string IndexPath => Path.Combine(HistoryDirectory, "history.json");

    public IReadOnlyList<WallpaperHistoryEntry> GetRecent()
    {
        lock (_gate)
        {
            var state = LoadUnlocked();
            // Pruning here only filters the returned list; nothing is saved, so the index on disk
            // keeps those entries until the next write.
            PruneMissingFiles(state);
            return state.Entries
                .OrderByDescending(entry => entry.LastUsedUtc)
                .Take(MaxRecent)
                .Select(Clone)
                .ToList();
        }
    }

    public string GetDefaultMode()
    {
        lock (_gate)
        {
            return WallpaperModes.Normalize(LoadUnlocked().DefaultMode);
        }
    }

    public void SetDefaultMode(string mode)
    {
        lock (_gate)
        {
            var state = LoadUnlocked();
            state.DefaultMode = WallpaperModes.Normalize(mode);
            SaveUnlocked(state);
        }
    }

    /// <summary>Resolves an absolute image path for a history entry, or <c>null</c> when it no longer exists.</summary>
    public string? ResolveAbsolutePath(string? entryId)
    {
        if (string.IsNullOrWhiteSpace(entryId) ||
            string.Equals(entryId, DefaultEntryId, StringComparison.OrdinalIgnoreCase))
            return null;

        lock (_gate)
        {
            var entry = LoadUnlocked().Entries.FirstOrDefault(item =>
                string.Equals(item.Id, entryId, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
                return null;

            var path = Path.Combine(HistoryDirectory, entry.FileName);
            return File.Exists(path) ? path : null;
        }
    }

    public string? FindIdForFile(string? absolutePath)
    {
        if (string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath))
            return null;

        // The file is hashed outside the lock, and its id is returned only if the index has an
        // entry with that content id; whether the stored copy still exists is not checked.
        var hash = ComputeContentId(absolutePath);
        lock (_gate)
        {
            var exists = LoadUnlocked().Entries.Any(entry =>
                string.Equals(entry.Id, hash, StringComparison.OrdinalIgnoreCase));
            return exists ? hash : null;
        }
    }

    public async Task<WallpaperHistoryEntry> RememberAsync(string sourcePath, string mode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Wallpaper source file was not found.", sourcePath);

        // The extension is lowercased and defaults to .png, so Photo.JPG is stored as the id plus
        // .jpg; the same bytes under another extension keep the id but get a new file name.
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(extension))
            extension = ".png";

        var id = ComputeContentId(sourcePath);
        var fileName = $"{id}{extension}";
        Directory.CreateDirectory(HistoryDirectory);

        var destination = Path.Combine(HistoryDirectory, fileName);
        // Identical content hashes to the same name, so an existing copy is reused rather than
        // rewritten; the copy runs outside _gate.
        if (!File.Exists(destination))
        {
            await using var input = File.OpenRead(sourcePath);
            await using var output = File.Create(destination);
            await input.CopyToAsync(output);
        }

        lock (_gate)
        {
            var state = LoadUnlocked();
            var existing = state.Entries.FirstOrDefault(entry =>
                string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                existing = new WallpaperHistoryEntry { Id = id, FileName = fileName };
                state.Entries.Add(existing);
            }
            else
            {
                existing.FileName = fileName;
            }

            existing.Mode = WallpaperModes.Normalize(mode);
            existing.LastUsedUtc = DateTimeOffset.UtcNow;
            // Trimming keeps the five newest by LastUsedUtc: with seven entries the two oldest
            // leave the index, while their image files stay in HistoryDirectory.
            TrimUnlocked(state);
            SaveUnlocked(state);
            return Clone(existing);
        }
    }

    public void TouchMode(string? entryId, string mode)
    {
        // The sentinel updates DefaultMode; for other ids, including null, an id not in the index
        // changes nothing.
        if (string.Equals(entryId, DefaultEntryId, StringComparison.OrdinalIgnoreCase))
        {
            SetDefaultMode(mode);
            return;
        }

        lock (_gate)
        {
            var state = LoadUnlocked();
            var entry = state.Entries.FirstOrDefault(item =>
                string.Equals(item.Id, entryId, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
                return;

            entry.Mode = WallpaperModes.Normalize(mode);
            entry.LastUsedUtc = DateTimeOffset.UtcNow;
            TrimUnlocked(state);
            SaveUnlocked(state);
        }
    }

    public string GetMode(string? entryId)
    {
        if (string.Equals(entryId, DefaultEntryId, StringComparison.OrdinalIgnoreCase))
            return GetDefaultMode();

        lock (_gate)
        {
            var entry = LoadUnlocked().Entries.FirstOrDefault(item =>
                string.Equals(item.Id, entryId, StringComparison.OrdinalIgnoreCase));
            // An unknown id passes null to Normalize.
            return WallpaperModes.Normalize(entry?.Mode);
        }
    }

    private void TrimUnlocked(WallpaperHistoryState state)
    {
        PruneMissingFiles(state);
        foreach (var extra in state.Entries
                     .OrderByDescending(entry => entry.LastUsedUtc)
                     .Skip(MaxRecent)
                     .ToList())
        {
            state.Entries.Remove(extra);
        }
    }

    private void PruneMissingFiles(WallpaperHistoryState state)
    {
        foreach (var entry in state.Entries
                     .Where(item => !File.Exists(Path.Combine(HistoryDirectory, item.FileName)))
                     .ToList())
        {
            state.Entries.Remove(entry);
        }
    }

    private WallpaperHistoryState LoadUnlocked()
    {
        try
        {
            if (!File.Exists(IndexPath))
                return new WallpaperHistoryState();

            // A missing, unreadable or malformed index reads as an empty state, and the next save
            // replaces the file.
            return JsonSerializer.Deserialize<WallpaperHistoryState>(File.ReadAllText(IndexPath), JsonOptions)
                   ?? new WallpaperHistoryState();
        }
        catch
        {
            return new WallpaperHistoryState();
        }
    }

    private void SaveUnlocked(WallpaperHistoryState state)
    {
        Directory.CreateDirectory(HistoryDirectory);
        var json = JsonSerializer.Serialize(state, JsonOptions);
        // Writing to a .tmp file and then moving it over the index means a failure during the
        // write leaves the previous index in place.
        var temp = IndexPath + ".tmp";
        File.WriteAllText(temp, json);
        File.Move(temp, IndexPath, overwrite: true);
    }

    private static WallpaperHistoryEntry Clone(WallpaperHistoryEntry entry) =>
        new()
        {
            Id = entry.Id,
            FileName = entry.FileName,
            Mode = entry.Mode,
            LastUsedUtc = entry.LastUsedUtc,
        };

    private static string ComputeContentId(string path)
    {
        using var stream = File.OpenRead(path);
        var hash = SHA256.HashData(stream);
        // Only the first 8 of the 32 hash bytes are kept, giving a 16-character lowercase hex id.
        return Convert.ToHexString(hash.AsSpan(0, 8)).ToLowerInvariant();
    }
}
