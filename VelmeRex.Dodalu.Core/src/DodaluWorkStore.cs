/*
 * Persists per-card work logs as JSON under a project root, running every load, save and
 * read-modify-write through one SemaphoreSlim so calls on the same store instance do not
 * interleave. Public methods take the gate and delegate to the Unlocked helpers, which must only
 * run while it is held. Data is normalized on both read and write: Normalize rebuilds the card map
 * case-insensitively, drops blank keys, invalid entries and empty logs, and rounds effort values.
 * A save skips the disk write when the serialized bytes already match the file, and UpdateAsync
 * also skips the hook and the save when the mutation changed nothing.
 */
using System.Text.Json;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core;

/// <summary>
/// Reads and writes <c>dodalu.work.json</c> (per-card effort histories and estimates).
/// </summary>
public sealed class DodaluWorkStore
{
    public const string WorkFileName = "dodalu.work.json";
    /// <summary>
    /// Capacity-one gate that is owned by this instance, so it orders only callers sharing the same
    /// DodaluWorkStore.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _json = DodaluJsonOptions.Create(indented: true);

    /// <summary>Optional hook invoked with the previous serialized bytes before an update rewrites the file.</summary>
    public Action<string, byte[]>? BeforeUpdate { get; set; }

    public string GetWorkPath(string projectRoot) => Path.Combine(projectRoot, WorkFileName);

    public async Task<DodaluWorkFile> LoadAsync(string projectRoot, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await LoadUnlockedAsync(projectRoot, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(string projectRoot, DodaluWorkFile file, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var normalized = Normalize(file);
            await SaveUnlockedAsync(projectRoot, normalized, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Load, then apply <paramref name="mutate"/> and persist — under one lock.
    /// </summary>
    /// <returns>The value produced by <paramref name="mutate"/>.</returns>
    public async Task<T> UpdateAsync<T>(
        string projectRoot,
        Func<DodaluWorkFile, T> mutate,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var file = await LoadUnlockedAsync(projectRoot, cancellationToken);
            // The loaded file is already normalized, and this snapshot must be taken before mutate
            // edits it in place, so the byte comparison below detects only real changes.
            var before = JsonSerializer.SerializeToUtf8Bytes(file, _json);
            var result = mutate(file);
            var after = JsonSerializer.SerializeToUtf8Bytes(Normalize(file), _json);
            if (before.AsSpan().SequenceEqual(after))
            {
                return result;
            }

            // The hook receives the pre-mutation bytes, and only when content changed; if it
            // throws, the save is skipped and the finally block still releases the gate.
            BeforeUpdate?.Invoke(projectRoot, before);
            await SaveUnlockedAsync(projectRoot, Normalize(file), cancellationToken);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<DodaluWorkFile> LoadUnlockedAsync(string projectRoot, CancellationToken cancellationToken)
    {
        var path = GetWorkPath(projectRoot);
        // A missing file reads as an empty log set rather than an error.
        if (!File.Exists(path))
        {
            return DodaluWorkFile.CreateEmpty();
        }

        await using var stream = AtomicFile.OpenReadWithRetry(path);
        // A JSON literal null also yields an empty file instead of a null result.
        var file = await JsonSerializer.DeserializeAsync<DodaluWorkFile>(stream, _json, cancellationToken)
                   ?? DodaluWorkFile.CreateEmpty();
        return Normalize(file);
    }

    private async Task SaveUnlockedAsync(string projectRoot, DodaluWorkFile file, CancellationToken cancellationToken)
    {
        var path = GetWorkPath(projectRoot);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(file, _json);
        // Comparing with the bytes already on disk avoids rewriting identical content.
        if (File.Exists(path))
        {
            var existing = await File.ReadAllBytesAsync(path, cancellationToken);
            if (existing.AsSpan().SequenceEqual(bytes))
            {
                return;
            }
        }

        await AtomicFile.WriteBytesAsync(path, bytes, cancellationToken);
    }

    /// <summary>
    /// Mutates the given file in place and also returns it; LoadUnlockedAsync, SaveAsync and
    /// UpdateAsync all rely on it.
    /// </summary>
    internal static DodaluWorkFile Normalize(DodaluWorkFile file)
    {
        file.SchemaVersion = 1;
        file.Cards ??= new Dictionary<string, CardWorkLog>(StringComparer.OrdinalIgnoreCase);
        // Keys are trimmed and compared ignoring case, so " a-1 " and "A-1" collapse into one
        // card, and whichever is iterated last wins.
        var normalized = new Dictionary<string, CardWorkLog>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, log) in file.Cards)
        {
            if (string.IsNullOrWhiteSpace(key) || log is null)
            {
                continue;
            }

            var id = key.Trim();
            // InitialEstimate is not clamped, so a negative or oversized estimate makes
            // EffortFormat.Normalize throw here.
            var next = new CardWorkLog
            {
                InitialEstimate = log.InitialEstimate is { } ie ? EffortFormat.Normalize(ie) : null,
                Entries = new List<WorkEntry>()
            };

            foreach (var entry in log.Entries ?? new List<WorkEntry>())
            {
                // Entries whose date does not parse are dropped.
                if (entry is null || !CardWorkRules.TryParseDate(entry.Date, out _))
                {
                    continue;
                }

                string? time = null;
                // A blank time becomes null; an unparseable time drops the whole entry; a valid
                // one is re-rendered through FormatTime.
                if (!string.IsNullOrWhiteSpace(entry.Time))
                {
                    if (!CardWorkRules.TryParseTime(entry.Time, out var t))
                    {
                        continue;
                    }

                    time = CardWorkRules.FormatTime(t);
                }

                next.Entries.Add(new WorkEntry
                {
                    Id = string.IsNullOrWhiteSpace(entry.Id) ? CardWorkRules.NewEntryId() : entry.Id.Trim(),
                    Date = entry.Date.Trim(),
                    Time = time,
                    Spent = EffortFormat.Normalize(entry.Spent < 0 ? 0 : entry.Spent),
                    Remaining = EffortFormat.Normalize(entry.Remaining < 0 ? 0 : entry.Remaining)
                });
            }

            // A log with no estimate and no surviving entries is removed from the map.
            if (next.InitialEstimate.HasValue || next.Entries.Count > 0)
            {
                normalized[id] = next;
            }
        }

        file.Cards = normalized;
        return file;
    }
}
