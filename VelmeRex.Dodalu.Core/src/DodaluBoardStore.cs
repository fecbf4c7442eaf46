/*
 * Stores a board as two halves: the content is written as indented JSON to dodalu.json under the
 * project root, and the look is handed to DodaluLookStore. Each public load or save first takes a
 * single-slot semaphore, then runs an unlocked helper. The helper normalizes and validates the
 * state, splits it, gives both halves the same project id and writes only what differs.
 * UpdateStateAsync loads the board and passes the composed state to a caller callback. If the
 * callback asks to save, it compares serialized bytes before and after for each half, offers the
 * old bytes of changed halves to BeforePersist, then writes those halves.
 */
using System.Text.Json;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core;

public sealed class DodaluBoardStore
{
    public const string ContentFileName = "dodalu.json";
    public const string ReservedWorkspaceDirectoryName = ".dodalu";

    private readonly DodaluLookStore _lookStore;
    private readonly DodaluLookSeedService _lookSeeds;
    /// <summary>
    /// One-count semaphore held by every public operation; the unlocked helpers assume it is
    /// already held, and since SemaphoreSlim is not reentrant an update callback must not call back
    /// into a public method of this store.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Shared by reads, writes and byte comparisons; SaveContentIfChangedUnlockedAsync compares
    /// against file bytes, so changing these options makes the next save rewrite an otherwise equal
    /// file.
    /// </summary>
    private readonly JsonSerializerOptions _json = DodaluJsonOptions.Create(indented: true);
    /// <summary>
    /// One-shot key, read and cleared by the next UpdateStateAsync after its callback returns; if
    /// the callback throws, the key stays for the following update.
    /// </summary>
    private string? _nextUndoCoalesceKey;

    public DodaluLookStore LookStore => _lookStore;

    public DodaluBoardStore()
        : this(new DodaluLookStore())
    {
    }

    public DodaluBoardStore(DodaluLookStore lookStore)
        : this(lookStore, new DodaluLookSeedService(lookStore))
    {
    }

    public DodaluBoardStore(DodaluLookStore lookStore, DodaluLookSeedService lookSeeds)
    {
        ArgumentNullException.ThrowIfNull(lookStore);
        ArgumentNullException.ThrowIfNull(lookSeeds);
        _lookStore = lookStore;
        _lookSeeds = lookSeeds;
    }

    /// <summary>
    /// Called only from UpdateStateAsync, inside the lock and before any write, and only when at
    /// least one half changed; if it throws, nothing is written.
    /// </summary>
    public Action<BoardPersistSnapshot>? BeforePersist { get; set; }

    public void SetNextUndoCoalesceKey(string? key) => _nextUndoCoalesceKey = key;

    public string GetContentPath(string projectRoot) =>
        Path.Combine(projectRoot, ContentFileName);

    public async Task<DodaluState> LoadStateAsync(
        string projectRoot,
        CancellationToken cancellationToken = default)
    {
        // Cancellation while waiting throws before the try block, so Release is not called for a
        // slot that was never taken.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Loading can write: a missing dodalu.json is created and the look may be seeded.
            var (composed, _, _) = await LoadUnlockedAsync(projectRoot, cancellationToken);
            return composed;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveStateAsync(
        string projectRoot,
        DodaluState state,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await SaveStateUnlockedAsync(projectRoot, state, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> SaveStateIfChangedAsync(
        string projectRoot,
        DodaluState state,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Normalize returns the state to use, so it is reassigned before validation and
            // splitting.
            state = DodaluBoardRules.Normalize(state);
            Validate(state);
            var (content, look) = DodaluBoardComposition.Split(state);
            EnsureProjectId(projectRoot, content, look);
            var contentChanged = await SaveContentIfChangedUnlockedAsync(
                projectRoot, content, cancellationToken);
            var lookChanged = await _lookStore.SaveIfChangedAsync(
                projectRoot, look, cancellationToken);
            // True when either half was written; the look comparison is left to
            // DodaluLookStore.SaveIfChangedAsync.
            return contentChanged || lookChanged;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Atomically loads, mutates, validates, and persists the board when the update asks.</summary>
    public async Task<DodaluBoardUpdateResult<T>> UpdateStateAsync<T>(
        string projectRoot,
        Func<DodaluState, DodaluBoardUpdate<T>> update,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var (state, beforeContent, beforeLook) =
                await LoadUnlockedAsync(projectRoot, cancellationToken);
            // Serialized before the callback runs, so in-place changes to the state cannot alter
            // the before-snapshots.
            var beforeContentBytes = JsonSerializer.SerializeToUtf8Bytes(beforeContent, _json);
            var beforeLookBytes = JsonSerializer.SerializeToUtf8Bytes(beforeLook, _json);
            var updateResult = update(state);
            var coalesceKey = _nextUndoCoalesceKey;
            _nextUndoCoalesceKey = null;
            // With NoChange nothing is normalized or written, and the returned state is the one as
            // the callback left it.
            if (updateResult.ShouldSave)
            {
                // A validation failure throws InvalidOperationException before any write; the
                // finally still releases the lock.
                state = DodaluBoardRules.Normalize(state);
                Validate(state);
                var (afterContent, afterLook) = DodaluBoardComposition.Split(state);
                EnsureProjectId(projectRoot, afterContent, afterLook);
                var afterContentBytes = JsonSerializer.SerializeToUtf8Bytes(afterContent, _json);
                var afterLookBytes = JsonSerializer.SerializeToUtf8Bytes(afterLook, _json);
                // If the callback only changes the look, contentChanged is false, so the snapshot
                // has ContentJson null and only the look is saved.
                var contentChanged = !beforeContentBytes.AsSpan()
                    .SequenceEqual(afterContentBytes.AsSpan());
                var lookChanged = !beforeLookBytes.AsSpan()
                    .SequenceEqual(afterLookBytes.AsSpan());
                if (contentChanged || lookChanged)
                    BeforePersist?.Invoke(new BoardPersistSnapshot
                    {
                        ProjectRoot = projectRoot,
                        ContentJson = contentChanged ? beforeContentBytes : null,
                        LookJson = lookChanged ? beforeLookBytes : null,
                        CoalesceKey = coalesceKey,
                    });
                // The content file is written before the look.
                if (contentChanged)
                {
                    await AtomicFile.WriteBytesAsync(
                        GetContentPath(projectRoot), afterContentBytes, cancellationToken);
                }

                if (lookChanged)
                {
                    // Set around the look write and reset in finally so it is never left on if the
                    // save throws.
                    _lookStore.SuppressBeforeSave = true;
                    try
                    {
                        await _lookStore.SaveAsync(projectRoot, afterLook, cancellationToken);
                    }
                    finally
                    {
                        _lookStore.SuppressBeforeSave = false;
                    }
                }
            }

            // Holds the normalized state when a save was requested, otherwise the state as the
            // callback left it.
            return new DodaluBoardUpdateResult<T>(updateResult.Result, state);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<(DodaluState State, DodaluContent Content, DodaluLook Look)>
        LoadUnlockedAsync(string projectRoot, CancellationToken cancellationToken)
    {
        // Content is loaded first because seeding the look needs its ProjectId; the content id
        // then overrides the look's.
        var content = await LoadOrCreateContentUnlockedAsync(projectRoot, cancellationToken);
        var look = await _lookSeeds.EnsureInitialLookAsync(
            projectRoot, content.ProjectId, cancellationToken);
        look.ProjectId = content.ProjectId;
        var composed = DodaluBoardComposition.Compose(content, look);
        return (composed, content, look);
    }

    private async Task<DodaluContent> LoadOrCreateContentUnlockedAsync(
        string projectRoot, CancellationToken cancellationToken)
    {
        var contentPath = GetContentPath(projectRoot);
        if (File.Exists(contentPath))
        {
            await using var stream = AtomicFile.OpenReadWithRetry(contentPath);
            // A file holding JSON null falls back to a default board whose id is derived from the
            // project root.
            var content = await JsonSerializer.DeserializeAsync<DodaluContent>(
                stream, _json, cancellationToken) ?? DodaluContent.CreateDefault(
                    DodaluBoardRules.CreateProjectId(projectRoot));
            // Missing collections become empty so later code can enumerate them without null
            // checks.
            content.Stages ??= [];
            content.Tags ??= [];
            content.Cards ??= [];
            // A blank id is replaced in memory only; it reaches disk with the next save.
            if (string.IsNullOrWhiteSpace(content.ProjectId))
                content.ProjectId = DodaluBoardRules.CreateProjectId(projectRoot);
            return content;
        }

        // With no file, a default board is created and written at once.
        var fresh = DodaluContent.CreateDefault(DodaluBoardRules.CreateProjectId(projectRoot));
        await AtomicFile.WriteBytesAsync(
            contentPath, JsonSerializer.SerializeToUtf8Bytes(fresh, _json), cancellationToken);
        return fresh;
    }

    private async Task SaveStateUnlockedAsync(
        string projectRoot, DodaluState state, CancellationToken cancellationToken)
    {
        state = DodaluBoardRules.Normalize(state);
        Validate(state);
        var (content, look) = DodaluBoardComposition.Split(state);
        EnsureProjectId(projectRoot, content, look);
        // The content is written only if its bytes differ, but the look is saved unconditionally.
        await SaveContentIfChangedUnlockedAsync(projectRoot, content, cancellationToken);
        _lookStore.SuppressBeforeSave = true;
        try
        {
            await _lookStore.SaveAsync(projectRoot, look, cancellationToken);
        }
        finally
        {
            _lookStore.SuppressBeforeSave = false;
        }
    }

    /// <summary>
    /// The content id always wins and is copied to the look; only when it is blank is one derived
    /// from the project root and set on both halves.
    /// </summary>
    private static void EnsureProjectId(
        string projectRoot, DodaluContent content, DodaluLook look)
    {
        if (!string.IsNullOrWhiteSpace(content.ProjectId))
        {
            look.ProjectId = content.ProjectId;
            return;
        }

        var projectId = DodaluBoardRules.CreateProjectId(projectRoot);
        content.ProjectId = projectId;
        look.ProjectId = projectId;
    }

    /// <summary>
    /// Compares the new serialized bytes with the whole file on disk; when they are equal it
    /// returns false and does not write, and a missing file is always written.
    /// </summary>
    private async Task<bool> SaveContentIfChangedUnlockedAsync(
        string projectRoot, DodaluContent content, CancellationToken cancellationToken)
    {
        var contentPath = GetContentPath(projectRoot);
        var nextBytes = JsonSerializer.SerializeToUtf8Bytes(content, _json);
        if (File.Exists(contentPath))
        {
            var current = await File.ReadAllBytesAsync(contentPath, cancellationToken);
            if (current.AsSpan().SequenceEqual(nextBytes.AsSpan()))
                return false;
        }

        await AtomicFile.WriteBytesAsync(contentPath, nextBytes, cancellationToken);
        return true;
    }

    /// <summary>
    /// All rule errors go into one message, e.g. errors "a" and "b" give "Board validation failed:
    /// a; b".
    /// </summary>
    private static void Validate(DodaluState state)
    {
        var errors = DodaluBoardRules.Validate(state);
        if (errors.Count > 0)
            throw new InvalidOperationException(
                $"Board validation failed: {string.Join("; ", errors)}");
    }
}

/// <summary>Result from mutating a loaded Dodalu board inside a store transaction.</summary>
public sealed record DodaluBoardUpdate<T>(T Result, bool ShouldSave)
{
    /// <summary>Persist the mutated board after normalization and validation.</summary>
    public static DodaluBoardUpdate<T> Save(T result) => new(result, true);

    /// <summary>Leave the board on disk unchanged.</summary>
    public static DodaluBoardUpdate<T> NoChange(T result) => new(result, false);
}

/// <summary>
/// State is the board after the callback, normalized when a save was requested.
/// </summary>
public sealed record DodaluBoardUpdateResult<T>(T Result, DodaluState State);

/// <summary>
/// Snapshot of on-disk bytes immediately before a board persist, for undo.
/// </summary>
public sealed class BoardPersistSnapshot
{
    public string ProjectRoot { get; init; } = "";
    /// <summary>
    /// Bytes loaded before the update; null means this half was not changed by the persist.
    /// </summary>
    public byte[]? ContentJson { get; init; }
    public byte[]? LookJson { get; init; }
    /// <summary>
    /// The key set through SetNextUndoCoalesceKey for this update, or null.
    /// </summary>
    public string? CoalesceKey { get; init; }
}
