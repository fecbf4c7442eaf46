/*
 * Keeps a separate undo stack and redo stack for each normalized project root, storing each board
 * snapshot as UTF-8 JSON of either the card content or the look. The Record methods push a
 * "before" snapshot and clear redo. TryUndo and TryRedo pop an entry, push its opposite (built
 * from the current state) onto the other stack, and return a state that joins the snapshot's half
 * with the live other half. Card file snapshots staged through StageBackingFileForNextRecord ride
 * along with the next content record. Both dictionaries and all stacks are accessed under one
 * lock, and mutations raise Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>Per-project undo/redo for board state (card edits, imports, and layout changes).</summary>
public sealed class BoardUndoService
{
	/// <summary>
	/// Applies to each stack separately; once a push exceeds it, Trim drops the oldest entries, so
	/// the 101st record discards the first.
	/// </summary>
	public const int MaxDepth = 100;

	/// <summary>
	/// Used when no provider was supplied, or when the provider throws.
	/// </summary>
	public static readonly TimeSpan DefaultExternalCoalesceWindow = TimeSpan.FromSeconds(5);

	/// <summary>
	/// The provider is called on every external record, so a changed setting applies at once; a
	/// negative result is clamped to zero, which turns coalescing off.
	/// </summary>
	private Func<TimeSpan>? _externalCoalesceWindow;
	/// <summary>
	/// Guards both dictionaries and every stack list. RaiseChanged runs after the lock is released,
	/// except on the coalescing path of Record, where it runs inside it.
	/// </summary>
	private readonly object _gate = new();
	/// <summary>
	/// Keys are normalized roots compared without case, so differently cased spellings of one
	/// folder share stacks.
	/// </summary>
	private readonly Dictionary<string, ProjectStacks> _byProject = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Card file snapshots waiting to be attached to the next content record for a root; these use
	/// the same key normalization as _byProject.
	/// </summary>
	private readonly Dictionary<string, List<BackingFileSnapshot>> _pendingFiles =
		new(StringComparer.OrdinalIgnoreCase);
	private readonly JsonSerializerOptions _json = DodaluJsonOptions.Create(false);

	public BoardUndoService()
	{
	}

	/// <summary>
	/// The window is read lazily through this delegate rather than captured once.
	/// </summary>
	public BoardUndoService(Func<TimeSpan> externalCoalesceWindow)
	{
		_externalCoalesceWindow = externalCoalesceWindow;
	}

	/// <summary>
	/// Not raised when a record is skipped for empty input, or when undo or redo finds an empty
	/// stack.
	/// </summary>
	public event EventHandler? Changed;

	/// <summary>
	/// A whitespace root yields false instead of throwing; any other unseen root gets empty stacks
	/// created as a side effect.
	/// </summary>
	public bool CanUndo(string projectRoot) =>
		!string.IsNullOrWhiteSpace(projectRoot) && GetStacks(projectRoot).Undo.Count > 0;

	public bool CanRedo(string projectRoot) =>
		!string.IsNullOrWhiteSpace(projectRoot) && GetStacks(projectRoot).Redo.Count > 0;

	/// <summary>Staged card file edits included in the next undoable board record.</summary>
	public void StageBackingFileForNextRecord(string projectRoot, BackingFileSnapshot snapshot)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
		ArgumentNullException.ThrowIfNull(snapshot);
		// Empty snapshots and snapshots over 2 MiB (2,097,152 bytes) are dropped silently, so such
		// files are not restored by undo.
		if (snapshot.Utf8Bytes.Length == 0 || snapshot.Utf8Bytes.Length > 2 * 1024 * 1024)
			return;
		var normalized = projectRoot.Trim();
		// This matches NormalizeProjectRoot, so Record finds the same key when it takes pending
		// files.
		normalized = Path.GetFullPath(normalized).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		lock (_gate)
		{
			if (!_pendingFiles.TryGetValue(normalized, out var pending))
			{
				pending = [];
				_pendingFiles[normalized] = pending;
			}

			var rel = BackingDocumentConventions.NormalizePath(snapshot.RelativePath);
			// Staging the same path twice keeps only the latest snapshot; paths are compared
			// without case.
			pending.RemoveAll(f =>
				string.Equals(f.RelativePath, rel, StringComparison.OrdinalIgnoreCase));
			pending.Add(snapshot with { RelativePath = rel });
		}
	}

	public bool TryPeekUndoOrigin(string projectRoot, out BoardUndoOrigin origin)
	{
		lock (_gate)
		{
			var stacks = GetStacksUnlocked(NormalizeProjectRoot(projectRoot));
			if (stacks.Undo.Count == 0)
			{
				// Local is only a placeholder when the stack is empty; callers should check the
				// return value.
				origin = BoardUndoOrigin.Local;
				return false;
			}

			origin = stacks.Undo[^1].Origin;
			return true;
		}
	}

	public bool TryPeekRedoOrigin(string projectRoot, out BoardUndoOrigin origin)
	{
		lock (_gate)
		{
			var stacks = GetStacksUnlocked(NormalizeProjectRoot(projectRoot));
			if (stacks.Redo.Count == 0)
			{
				origin = BoardUndoOrigin.Local;
				return false;
			}

			origin = stacks.Redo[^1].Origin;
			return true;
		}
	}

	/// <summary>Records a local user edit before it is applied. Always creates its own undo entry.</summary>
	public void RecordLocal(string projectRoot, DodaluState beforeState) =>
		Record(projectRoot, beforeState, BoardUndoOrigin.Local);

	/// <summary>
	/// Takes an already serialized content snapshot; an empty buffer records nothing.
	/// </summary>
	public void RecordLocal(string projectRoot, ReadOnlyMemory<byte> beforeContentJson) =>
		Record(projectRoot, beforeContentJson, BoardUndoOrigin.Local);

	/// <summary>Records a local board look change (wallpaper, colors) — undoes independently of cards.</summary>
	public void RecordLookLocal(string projectRoot, DodaluState beforeState)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
		ArgumentNullException.ThrowIfNull(beforeState);
		projectRoot = NormalizeProjectRoot(projectRoot);
		var look = SerializeLook(beforeState);
		// An empty serialization records nothing and leaves redo untouched.
		if (look.Length == 0)
			return;

		lock (_gate)
		{
			var stacks = GetStacksUnlocked(projectRoot);
			// Look entries carry no content and no files, and never coalesce; staged card files
			// stay pending for the next content record.
			stacks.Undo.Add(new BoardUndoEntry(null, look, BoardUndoOrigin.Local, DateTimeOffset.UtcNow, []));
			Trim(stacks.Undo);
			stacks.Redo.Clear();
		}

		RaiseChanged();
	}

	/// <summary>Records an external board change (FileSystemWatcher). Uses the configured coalesce window.</summary>
	public void RecordExternal(string projectRoot, DodaluState beforeState) =>
		Record(projectRoot, beforeState, BoardUndoOrigin.External);

	/// <summary>Records an external change with an explicit coalesce window (settings / burst saves).</summary>
	public void RecordExternal(string projectRoot, DodaluState beforeState, TimeSpan coalesceWindow) =>
		Record(projectRoot, SerializeContent(beforeState), BoardUndoOrigin.External, coalesceWindow);

	public bool TryUndo(string projectRoot, DodaluState currentState, out DodaluState restored) =>
		TryUndo(projectRoot, currentState, out restored, out _);

	public bool TryUndo(
		string projectRoot,
		DodaluState currentState,
		out DodaluState restored,
		out IReadOnlyList<BackingFileSnapshot> filesToRestore)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
		ArgumentNullException.ThrowIfNull(currentState);
		projectRoot = NormalizeProjectRoot(projectRoot);

		lock (_gate)
		{
			var stacks = GetStacksUnlocked(projectRoot);
			if (stacks.Undo.Count == 0)
			{
				restored = currentState;
				filesToRestore = Array.Empty<BackingFileSnapshot>();
				return false;
			}

			// The top of the stack is the last list element.
			var entry = stacks.Undo[^1];
			stacks.Undo.RemoveAt(stacks.Undo.Count - 1);
			// The opposite entry is built from the state before restoring, so redo can return to
			// it. For a look entry it snapshots the current look; for a content entry it snapshots
			// the current content and card files.
			stacks.Redo.Add(CreateOppositeEntry(projectRoot, currentState, entry));
			Trim(stacks.Redo);
			restored = RestoreFromEntry(entry, currentState);
			// These are the files staged or merged when the entry was recorded; the caller writes
			// them back.
			filesToRestore = entry.RestorableFiles;
		}

		RaiseChanged();
		return true;
	}

	public bool TryRedo(string projectRoot, DodaluState currentState, out DodaluState restored) =>
		TryRedo(projectRoot, currentState, out restored, out _);

	public bool TryRedo(
		string projectRoot,
		DodaluState currentState,
		out DodaluState restored,
		out IReadOnlyList<BackingFileSnapshot> filesToRestore)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
		ArgumentNullException.ThrowIfNull(currentState);
		projectRoot = NormalizeProjectRoot(projectRoot);

		lock (_gate)
		{
			var stacks = GetStacksUnlocked(projectRoot);
			if (stacks.Redo.Count == 0)
			{
				restored = currentState;
				filesToRestore = Array.Empty<BackingFileSnapshot>();
				return false;
			}

			var entry = stacks.Redo[^1];
			stacks.Redo.RemoveAt(stacks.Redo.Count - 1);
			// Mirrors TryUndo: the current state becomes the new undo entry.
			stacks.Undo.Add(CreateOppositeEntry(projectRoot, currentState, entry));
			Trim(stacks.Undo);
			restored = RestoreFromEntry(entry, currentState);
			filesToRestore = entry.RestorableFiles;
		}

		RaiseChanged();
		return true;
	}

	public void Clear(string projectRoot)
	{
		if (string.IsNullOrWhiteSpace(projectRoot))
			return;
		projectRoot = NormalizeProjectRoot(projectRoot);
		// Pending files go too, so a staged snapshot does not leak into a record made after the
		// clear.
		lock (_gate) { _byProject.Remove(projectRoot); _pendingFiles.Remove(projectRoot); }
		RaiseChanged();
	}

	public void ClearAll()
	{
		lock (_gate) { _byProject.Clear(); _pendingFiles.Clear(); }
		RaiseChanged();
	}

	public int GetUndoCount(string projectRoot)
	{
		lock (_gate)
			return GetStacksUnlocked(NormalizeProjectRoot(projectRoot)).Undo.Count;
	}

	/// <summary>
	/// Shows the files the next TryUndo would return, without popping the entry.
	/// </summary>
	public IReadOnlyList<BackingFileSnapshot> PeekUndoRestorableFiles(string projectRoot)
	{
		lock (_gate)
		{
			var stacks = GetStacksUnlocked(NormalizeProjectRoot(projectRoot));
			return stacks.Undo.Count == 0 ? Array.Empty<BackingFileSnapshot>() : stacks.Undo[^1].RestorableFiles;
		}
	}

	private sealed class ProjectStacks
	{
		public List<BoardUndoEntry> Undo { get; } = [];

		public List<BoardUndoEntry> Redo { get; } = [];
	}

	/// <summary>
	/// Each entry built in this class sets exactly one of the two JSON halves.
	/// </summary>
	private sealed record BoardUndoEntry(
		byte[]? BeforeContentJson,
		byte[]? BeforeLookJson,
		BoardUndoOrigin Origin,
		DateTimeOffset RecordedUtc,
		IReadOnlyList<BackingFileSnapshot> RestorableFiles)
	{
		/// <summary>
		/// Decides which half undo restores and which half the opposite entry captures.
		/// </summary>
		public bool IsLookOnly => BeforeContentJson is null && BeforeLookJson is { Length: > 0 };
	}

	private byte[] SerializeContent(DodaluState state) =>
		JsonSerializer.SerializeToUtf8Bytes(DodaluBoardComposition.Split(state).Content, _json);

	private byte[] SerializeLook(DodaluState state) =>
		JsonSerializer.SerializeToUtf8Bytes(DodaluBoardComposition.Split(state).Look, _json);

	private DodaluContent DeserializeContent(byte[] json) =>
		JsonSerializer.Deserialize<DodaluContent>(json.AsSpan(), _json) ??
		throw new InvalidOperationException("Could not deserialize board undo snapshot.");

	private DodaluLook DeserializeLook(byte[] json) =>
		JsonSerializer.Deserialize<DodaluLook>(json.AsSpan(), _json) ??
		throw new InvalidOperationException("Could not deserialize look undo snapshot.");

	/// <summary>Restores cards from <paramref name="beforeContentJson"/> while keeping live wallpaper/theme from <paramref name="currentState"/>.</summary>
	private DodaluState ComposeWithCurrentLook(byte[] beforeContentJson, DodaluState currentState)
	{
		var beforeContent = DeserializeContent(beforeContentJson);
		var currentLook = DodaluBoardComposition.Split(currentState).Look;
		return DodaluBoardComposition.Compose(beforeContent, currentLook);
	}

	/// <summary>Restores look from <paramref name="beforeLookJson"/> while keeping live cards from <paramref name="currentState"/>.</summary>
	private DodaluState ComposeWithCurrentContent(byte[] beforeLookJson, DodaluState currentState)
	{
		var beforeLook = DeserializeLook(beforeLookJson);
		var currentContent = DodaluBoardComposition.Split(currentState).Content;
		var currentLook = DodaluBoardComposition.Split(currentState).Look;
		// Identity and seed fields come from the live look, so undoing a wallpaper or color change
		// does not revert project id, shared-look flag or seed data.
		beforeLook.ProjectId = currentLook.ProjectId;
		beforeLook.UseSharedLook = currentLook.UseSharedLook;
		beforeLook.SeedHash = currentLook.SeedHash;
		beforeLook.SeedUpdatedUtc = currentLook.SeedUpdatedUtc;
		return DodaluBoardComposition.Compose(currentContent, beforeLook);
	}

	private BoardUndoEntry CreateOppositeEntry(string projectRoot, DodaluState currentState, BoardUndoEntry entry)
	{
		if (entry.IsLookOnly)
		{
			return new BoardUndoEntry(
				BeforeContentJson: null,
				BeforeLookJson: SerializeLook(currentState),
				Origin: entry.Origin,
				RecordedUtc: DateTimeOffset.UtcNow,
				RestorableFiles: Array.Empty<BackingFileSnapshot>());
		}

		// Captures the card files as they are now, so undoing back across this step restores them
		// too.
		var opposite = BackingFileSnapshots.CaptureForState(projectRoot, currentState);
		return new BoardUndoEntry(
			BeforeContentJson: SerializeContent(currentState),
			BeforeLookJson: null,
			Origin: entry.Origin,
			RecordedUtc: DateTimeOffset.UtcNow,
			RestorableFiles: opposite);
	}

	private DodaluState RestoreFromEntry(BoardUndoEntry entry, DodaluState currentState)
	{
		if (entry.IsLookOnly)
			return ComposeWithCurrentContent(entry.BeforeLookJson!, currentState);

		return ComposeWithCurrentLook(entry.BeforeContentJson!, currentState);
	}

	private void Record(string projectRoot, DodaluState beforeState, BoardUndoOrigin origin) =>
		Record(projectRoot, SerializeContent(beforeState), origin, ResolveCoalesceWindow(origin));

	private void Record(
		string projectRoot,
		ReadOnlyMemory<byte> beforeContentJson,
		BoardUndoOrigin origin) =>
		Record(projectRoot, beforeContentJson, origin, ResolveCoalesceWindow(origin));

	private void Record(
		string projectRoot,
		ReadOnlyMemory<byte> beforeContentJson,
		BoardUndoOrigin origin,
		TimeSpan coalesceWindow)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
		// An empty snapshot returns before pending files are taken, so they stay staged.
		if (beforeContentJson.Length == 0)
			return;

		projectRoot = NormalizeProjectRoot(projectRoot);
		lock (_gate)
		{
			var stacks = GetStacksUnlocked(projectRoot);
			var now = DateTimeOffset.UtcNow;
			// Taken before the coalescing check, so the files attach to whichever entry results.
			var pendingFiles = TakePendingFilesUnlocked(projectRoot);

			if (origin == BoardUndoOrigin.External &&
				coalesceWindow > TimeSpan.Zero &&
				stacks.Undo.Count > 0)
			{
				var last = stacks.Undo[^1];
				// Example with a 5 s window and external saves at t=0, 3 and 7: the save at 3
				// merges and moves RecordedUtc to 3, so the save at 7 is 4 s later and merges too.
				// The window slides, and the earliest before-snapshot is kept, so one undo reverts
				// the whole burst. The new snapshot is discarded.
				if (!last.IsLookOnly &&
					last.Origin == BoardUndoOrigin.External &&
					now - last.RecordedUtc <= coalesceWindow)
				{
					stacks.Undo[^1] = last with
					{
						RecordedUtc = now,
						RestorableFiles = BackingFileSnapshots.Merge(last.RestorableFiles, pendingFiles)
					};
					stacks.Redo.Clear();
					RaiseChanged();
					return;
				}
			}

			stacks.Undo.Add(new BoardUndoEntry(
				beforeContentJson.ToArray(),
				BeforeLookJson: null,
				Origin: origin,
				RecordedUtc: now,
				RestorableFiles: pendingFiles));
			Trim(stacks.Undo);
			stacks.Redo.Clear();
		}

		RaiseChanged();
	}

	/// <summary>
	/// Caller must hold _gate. Returns a copy and empties the list in place; the dictionary key
	/// remains.
	/// </summary>
	private IReadOnlyList<BackingFileSnapshot> TakePendingFilesUnlocked(string projectRoot)
	{
		if (!_pendingFiles.TryGetValue(projectRoot, out var pending) || pending.Count == 0)
			return Array.Empty<BackingFileSnapshot>();
		var snapshot = pending.ToList();
		pending.Clear();
		return snapshot;
	}

	/// <summary>
	/// Local resolves to zero; a missing provider or one that throws gives the default; a negative
	/// value gives zero.
	/// </summary>
	private TimeSpan ResolveCoalesceWindow(BoardUndoOrigin origin)
	{
		if (origin != BoardUndoOrigin.External)
			return TimeSpan.Zero;
		if (_externalCoalesceWindow is null)
			return DefaultExternalCoalesceWindow;
		try
		{
			var window = _externalCoalesceWindow();
			return window < TimeSpan.Zero ? TimeSpan.Zero : window;
		}
		catch
		{
			return DefaultExternalCoalesceWindow;
		}
	}

	/// <summary>
	/// Takes the lock itself; used by CanUndo and CanRedo, which are outside the lock.
	/// </summary>
	private ProjectStacks GetStacks(string projectRoot)
	{
		lock (_gate)
			return GetStacksUnlocked(NormalizeProjectRoot(projectRoot));
	}

	/// <summary>
	/// Caller must hold _gate. Even read-only queries add empty stacks for new roots.
	/// </summary>
	private ProjectStacks GetStacksUnlocked(string projectRoot)
	{
		if (!_byProject.TryGetValue(projectRoot, out var stacks))
		{
			stacks = new ProjectStacks();
			_byProject[projectRoot] = stacks;
		}

		return stacks;
	}

	private static string NormalizeProjectRoot(string projectRoot) =>
		Path.GetFullPath(projectRoot.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

	private static void Trim(List<BoardUndoEntry> stack)
	{
		// Removes from index 0, the oldest entry.
		while (stack.Count > MaxDepth)
			stack.RemoveAt(0);
	}

	/// <summary>
	/// Handlers run synchronously on the calling thread.
	/// </summary>
	private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
