/*
 * Drives one markdown document pane. It resolves card documents and project links to files on
 * disk, builds a MetalOculusMarkdownDocumentHost for the current document, and keeps a back stack
 * of earlier documents for navigation. Every open path (card, restore, link, back) ends in
 * ShowAsync. ShowAsync flushes the outgoing view's pending save, reads the file, wires the paste,
 * drop, save and navigation hooks, and starts a file watcher. Saves open a short window in which
 * the watcher's own events are ignored. External changes are debounced and run on the UI thread
 * through the injected scheduler, and the *CommandAsync wrappers turn outcomes into Shown,
 * NoChange or Failed results.
 */
using Avalonia.Input;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalOculus.Avalonia;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// Everything a host needs to display one document: the document, its view, the pane title (the
/// relative path), the window title (the document title, or "Card Document" when blank), and
/// whether Back was available when it was built.
/// </summary>
public sealed record CardDocumentPaneContent(
    CardDocumentInfo Document,
    MetalOculusMarkdownDocumentHost View,
    string DisplayTitle,
    string WindowTitle,
    bool CanNavigateBack);

public sealed class CardDocumentPaneController : IDisposable
{
    private readonly CardDocumentService _cardDocuments;
    /// <summary>
    /// Runs async work on the UI thread. The public constructor posts to the Avalonia dispatcher,
    /// and the internal one lets a caller supply its own scheduler. Watcher callbacks arrive on
    /// thread-pool threads and reach the view only through this.
    /// </summary>
    private readonly Action<Func<Task>> _scheduleUiWork;
    /// <summary>
    /// Documents visited before the current one, most recent on top. It is cleared whenever a card
    /// or project link is opened fresh, so history only spans link navigation from that point.
    /// </summary>
    private readonly Stack<CardDocumentInfo> _backStack = new();
    /// <summary>
    /// Guards _reloadDebounce, which is replaced from watcher threads and from
    /// StopWatchingCurrentDocument.
    /// </summary>
    private readonly object _watcherGate = new();
    private System.IO.FileSystemWatcher? _documentWatcher;
    private CancellationTokenSource? _reloadDebounce;
    /// <summary>
    /// Watcher events before this UTC time are dropped. SaveCurrentDocumentAsync pushes it 900 ms
    /// ahead of its own write.
    /// </summary>
    private DateTime _ignoreWatcherUntilUtc = DateTime.MinValue;
    private bool _disposed;

    public CardDocumentPaneController(CardDocumentService cardDocuments)
        : this(cardDocuments, work => Avalonia.Threading.Dispatcher.UIThread.Post(async () => await work()))
    {
    }

    internal CardDocumentPaneController(CardDocumentService cardDocuments, Action<Func<Task>> scheduleUiWork)
    {
        _cardDocuments = cardDocuments;
        _scheduleUiWork = scheduleUiWork;
    }

    public CardDocumentInfo? CurrentDocument { get; private set; }
    public MetalOculusMarkdownDocumentHost? CurrentView { get; private set; }
    public bool CanNavigateBack => _backStack.Count > 0;
    public string? ProjectRoot { get; set; }
    public Func<string, Task<string?>>? TryBuildPasteMarkdownAsync { get; set; }
    public Func<string, IDataTransfer, Task<string?>>? TryBuildDropMarkdownAsync { get; set; }

    /// <summary>
    /// A Stack enumerates newest first, so it is reversed. RestoreSessionAsync pushes entries in
    /// list order, so passing this list back rebuilds the same stack.
    /// </summary>
    public IReadOnlyList<CardDocumentInfo> BackStackOldestFirst => _backStack.Reverse().ToList();

    public event EventHandler<MarkdownDocumentNavigationRequestedEventArgs>? NavigationRequested;
    public event EventHandler<CardDocumentReloadedEventArgs>? DocumentReloaded;
    public event EventHandler? DocumentDeleted;

    public async Task<CardDocumentPaneContent> OpenCardAsync(string projectRoot, CardRecord card)
    {
        // Opening a card always starts a new history, because ShowAsync is told to clear the back
        // stack.
        var document = await _cardDocuments.EnsureDocumentAsync(projectRoot, card);
        return await ShowAsync(document, clearHistory: true);
    }

    public async Task<CardDocumentCommandResult> OpenCardCommandAsync(string projectRoot, CardRecord card)
    {
        try
        {
            return CardDocumentCommandResult.Shown(await OpenCardAsync(projectRoot, card));
        }
        catch (Exception ex)
        {
            // Logs the project root and card id alongside the exception; ex.Message becomes the
            // user-facing detail.
            await DodaluLog.ErrorAsync("Could not open card document", ex, new Dictionary<string, string?>
            {
                ["projectRoot"] = projectRoot,
                ["cardId"] = card.Id,
            });
            return CardDocumentCommandResult.Failed("Could not open card document", ex.Message);
        }
    }

    public async Task<CardDocumentPaneContent?> RestoreAsync(string projectRoot, DodaluState state, string relativePath)
    {
        // Splits "docs/a.md#intro" into path "docs/a.md" and anchor "intro". No card id is set, so
        // ResolveDocumentRef matches a card by path alone.
        var split = SplitDocumentReference(relativePath);
        var document = ResolveDocumentRef(projectRoot, state, new ProjectShellDocumentRef
        {
            RelativePath = split.Path,
            Anchor = split.Anchor
        });

        return document is null ? null : await ShowAsync(document, clearHistory: true);
    }

    public async Task<CardDocumentPaneContent?> RestoreSessionAsync(
        string projectRoot,
        DodaluState state,
        ProjectShellDocumentRef? current,
        IReadOnlyList<ProjectShellDocumentRef> backStack)
    {
        // History is rebuilt from scratch. Entries that no longer resolve to an existing file are
        // skipped rather than failing the restore.
        _backStack.Clear();
        // Entries are pushed in list order, so the last one ends up on top and is what Back opens
        // first.
        foreach (var entry in backStack ?? [])
        {
            var document = ResolveDocumentRef(projectRoot, state, entry);
            if (document is not null)
            {
                _backStack.Push(document);
            }
        }

        if (current is null)
        {
            // With no current entry the stack is still restored, but nothing is shown.
            return null;
        }

        var currentDocument = ResolveDocumentRef(projectRoot, state, current);
        // clearHistory is false so the stack just rebuilt survives ShowAsync.
        return currentDocument is null ? null : await ShowAsync(currentDocument, clearHistory: false);
    }

    public async Task<CardDocumentCommandResult> OpenProjectDocumentCommandAsync(string projectRoot, DodaluState state, string href)
    {
        // Resolves against an empty base path, where navigation passes the current document's
        // path, so this works with no document open.
        var candidates = MarkdownDocumentLinkResolver.ResolveCandidates("", href);
        if (candidates.Count == 0)
        {
            return CardDocumentCommandResult.NoChange();
        }

        ResolvedMarkdownDocumentLink? target = null;
        // The first candidate whose file exists wins, so candidate order decides between ambiguous
        // matches.
        foreach (var candidate in candidates)
        {
            var candidateAbsolute = Path.GetFullPath(Path.Combine(projectRoot, candidate.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (File.Exists(candidateAbsolute))
            {
                target = candidate;
                break;
            }
        }

        if (target is null)
        {
            // When nothing exists on disk, the message reports the first candidate's path.
            return CardDocumentCommandResult.Failed(
                "Document not found",
                $"Dodalu could not find {candidates[0].RelativePath}.");
        }

        // Reassembles path#anchor so RestoreAsync can split it again. Because RestoreAsync clears
        // history, opening a project link this way resets Back.
        var reference = target.Value.RelativePath;
        if (!string.IsNullOrWhiteSpace(target.Value.Anchor))
        {
            reference = $"{reference}#{target.Value.Anchor}";
        }

        var content = await RestoreAsync(projectRoot, state, reference);
        return content is null
            ? CardDocumentCommandResult.Failed("Document not found", $"Dodalu could not find {target.Value.RelativePath}.")
            : CardDocumentCommandResult.Shown(content);
    }

    public async Task<CardDocumentPaneContent?> NavigateAsync(string projectRoot, string href)
    {
        if (CurrentDocument is null)
        {
            return null;
        }

        // Candidates resolve against the current document's path, and only one whose file exists
        // is accepted.
        var resolved = ResolveExistingDocumentHref(projectRoot, CurrentDocument, href);
        if (resolved is null)
        {
            return null;
        }

        var absolutePath = Path.GetFullPath(Path.Combine(projectRoot, resolved.Value.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The current document is pushed before the target is shown, so Back returns to it.
        _backStack.Push(CurrentDocument);
        // The new document keeps the current card id, so the paste and drop hooks stay tied to
        // that card. Its title is the file name without extension, e.g. "notes/plan.md" gives
        // "plan".
        var document = new CardDocumentInfo(
            CurrentDocument.CardId,
            Path.GetFileNameWithoutExtension(absolutePath),
            resolved.Value.RelativePath,
            absolutePath,
            resolved.Value.Anchor);

        return await ShowAsync(document, clearHistory: false);
    }

    public async Task<CardDocumentCommandResult> NavigateCommandAsync(string projectRoot, string href)
    {
        if (CurrentDocument is null)
        {
            return CardDocumentCommandResult.NoChange();
        }

        // Candidates are computed here only to tell an href that yields no candidates (NoChange)
        // from one whose candidates have no file on disk (Failed).
        var candidates = MarkdownDocumentLinkResolver.ResolveCandidates(CurrentDocument.RelativePath, href);
        if (candidates.Count == 0)
        {
            return CardDocumentCommandResult.NoChange();
        }

        var target = ResolveExistingDocumentHref(projectRoot, CurrentDocument, href);
        if (target is null)
        {
            return CardDocumentCommandResult.Failed(
                "Document not found",
                $"Dodalu could not find {candidates[0].RelativePath}.");
        }

        // NavigateAsync resolves the href again; a null result here is reported as not found.
        var content = await NavigateAsync(projectRoot, href);
        return content is null
            ? CardDocumentCommandResult.Failed("Document not found", $"Dodalu could not find {target.Value.RelativePath}.")
            : CardDocumentCommandResult.Shown(content);
    }

    public async Task<CardDocumentPaneContent?> NavigateBackAsync()
    {
        if (_backStack.Count == 0)
        {
            return null;
        }

        // The entry is popped before its file is checked, so a vanished document is dropped from
        // history and this call returns null. The next Back tries the entry below it.
        var previous = _backStack.Pop();
        if (!File.Exists(previous.AbsolutePath))
        {
            return null;
        }

        return await ShowAsync(previous, clearHistory: false);
    }

    public async Task<CardDocumentCommandResult> NavigateBackCommandAsync()
    {
        var content = await NavigateBackAsync();
        return content is null
            ? CardDocumentCommandResult.NoChange()
            : CardDocumentCommandResult.Shown(content);
    }

    public void Clear()
    {
        // The flush is started but not awaited, since Clear is synchronous.
        _ = CurrentView?.FlushSaveAsync();
        StopWatchingCurrentDocument();
        CurrentDocument = null;
        CurrentView = null;
        _backStack.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before Clear so watcher callbacks arriving during teardown see it and return early.
        _disposed = true;
        Clear();
    }

    private async Task<CardDocumentPaneContent> ShowAsync(CardDocumentInfo document, bool clearHistory)
    {
        if (CurrentView is not null)
        {
            // Pending edits of the outgoing view are written before it is replaced.
            await CurrentView.FlushSaveAsync();
        }

        if (clearHistory)
        {
            _backStack.Clear();
        }

        var markdown = await _cardDocuments.ReadMarkdownAsync(document);
        CurrentDocument = document;
        // A new host is built per document, seeded with the markdown and the anchor.
        CurrentView = new MetalOculusMarkdownDocumentHost(markdown, document.Anchor);
        if (!string.IsNullOrWhiteSpace(ProjectRoot))
        {
            CurrentView.SetPreviewContext(ProjectRoot, document.AbsolutePath);
        }

        // Paste and drop hooks are wired only for documents tied to a card; plain project
        // documents get all four hooks cleared.
        if (!string.IsNullOrWhiteSpace(document.CardId))
        {
            // Copied into a local so the drop lambdas keep the root that was in effect when this
            // document was shown, even if ProjectRoot changes later.
            var projectRoot = ProjectRoot ?? "";
            CurrentView.BuildMarkdownForAttachmentPath = path =>
                CardSpecPasteService.BuildMarkdownForRelativePath(path);
            CurrentView.AttachmentDropCanAccept = transfer =>
                AttachmentDropMarkdown.CanAcceptDataTransfer(transfer, projectRoot);
            if (TryBuildDropMarkdownAsync is not null)
            {
                // The card id is captured per document so the hooks keep targeting this card after
                // later navigation.
                var cardId = document.CardId;
                CurrentView.AttachmentDropMarkdownAsync = transfer =>
                    transfer is null
                        ? Task.FromResult<string?>(null)
                        : TryBuildDropMarkdownAsync(cardId, transfer);
            }
            else
            {
                // Without a caller-supplied builder, drop markdown is built synchronously from the
                // data transfer relative to the project root.
                CurrentView.AttachmentDropMarkdownAsync = transfer =>
                    Task.FromResult(AttachmentDropMarkdown.TryBuildFromDataTransfer(transfer, projectRoot));
            }
            if (TryBuildPasteMarkdownAsync is not null)
            {
                var cardId = document.CardId;
                CurrentView.PasteMarkdownAsync = async () => await TryBuildPasteMarkdownAsync(cardId);
            }
            else
            {
                CurrentView.PasteMarkdownAsync = null;
            }
        }
        else
        {
            CurrentView.PasteMarkdownAsync = null;
            CurrentView.AttachmentDropCanAccept = null;
            CurrentView.AttachmentDropMarkdownAsync = null;
            CurrentView.BuildMarkdownForAttachmentPath = null;
        }

        // Navigation requests are re-raised from the controller so listeners subscribe once rather
        // than per view. Saves hand their task back through args.SaveTask, so whoever raised
        // SaveRequested receives the write task.
        CurrentView.NavigationRequested += (_, args) => NavigationRequested?.Invoke(this, args);
        CurrentView.SaveRequested += (_, args) => args.SaveTask = SaveCurrentDocumentAsync(args.Markdown);
        // Replaces any previous watcher so only the shown file is watched.
        WatchCurrentDocument(document);
        return new CardDocumentPaneContent(
            document,
            CurrentView,
            document.RelativePath,
            string.IsNullOrWhiteSpace(document.Title) ? "Card Document" : document.Title,
            CanNavigateBack);
    }

    private async Task SaveCurrentDocumentAsync(string markdown)
    {
        // Document and view are captured first so a document switch during the await cannot
        // redirect the write or the MarkSaved call.
        var document = CurrentDocument;
        var view = CurrentView;
        if (document is null || view is null)
        {
            return;
        }

        // Opens a 900 ms window in which both watcher handlers drop events, so the app's own write
        // neither reloads the view nor reports a deletion.
        _ignoreWatcherUntilUtc = DateTime.UtcNow.AddMilliseconds(900);
        await _cardDocuments.WriteMarkdownAsync(document, markdown);
        // Marks the view saved only if the same file is still current (paths compared
        // case-insensitively).
        if (IsCurrentDocument(document))
        {
            view.MarkSaved(markdown);
        }
    }

    internal async Task<bool> ReloadCurrentDocumentAsync()
    {
        var document = CurrentDocument;
        var view = CurrentView;
        // A missing file returns false instead of throwing; deletion is reported separately by
        // QueueDocumentDeleted.
        if (document is null || view is null || !File.Exists(document.AbsolutePath))
        {
            return false;
        }

        var markdown = await ReadMarkdownWithRetryAsync(document);
        // Rechecked after the await, because the user may have moved to another document while the
        // read ran.
        if (!IsCurrentDocument(document))
        {
            return false;
        }

        // Replaces the content in place, so the host and its event wiring stay the same.
        view.SetMarkdown(markdown, document.Anchor);
        DocumentReloaded?.Invoke(this, new CardDocumentReloadedEventArgs(document, markdown));
        return true;
    }

    private void WatchCurrentDocument(CardDocumentInfo document)
    {
        StopWatchingCurrentDocument();

        var directory = Path.GetDirectoryName(document.AbsolutePath);
        var fileName = Path.GetFileName(document.AbsolutePath);
        // A path without a usable directory or file name, or a missing directory, leaves the
        // document unwatched.
        if (string.IsNullOrWhiteSpace(directory)
            || string.IsNullOrWhiteSpace(fileName)
            || !Directory.Exists(directory))
        {
            return;
        }

        // Watches only this file name in its directory. LastWrite and Size catch edits, FileName
        // catches create, delete and rename, and CreationTime catches re-creation.
        var watcher = new System.IO.FileSystemWatcher(directory, fileName)
        {
            NotifyFilter = System.IO.NotifyFilters.FileName
                         | System.IO.NotifyFilters.Size
                         | System.IO.NotifyFilters.LastWrite
                         | System.IO.NotifyFilters.CreationTime,
        };

        System.IO.FileSystemEventHandler reload = (_, _) => QueueDocumentReload();
        // A rename is treated as a content change. The reload then returns false if the file is
        // gone.
        System.IO.RenamedEventHandler renamed = (_, _) => QueueDocumentReload();
        System.IO.FileSystemEventHandler deleted = (_, _) => QueueDocumentDeleted();
        watcher.Changed += reload;
        watcher.Created += reload;
        watcher.Deleted += deleted;
        watcher.Renamed += renamed;
        watcher.EnableRaisingEvents = true;
        _documentWatcher = watcher;
    }

    private void QueueDocumentDeleted()
    {
        // Events are dropped after disposal and during the post-save window.
        if (_disposed || DateTime.UtcNow < _ignoreWatcherUntilUtc)
        {
            return;
        }

        _scheduleUiWork(async () =>
        {
            var document = CurrentDocument;
            // Rechecked on the UI thread: if the file exists again by then, nothing is raised.
            if (document is null || File.Exists(document.AbsolutePath))
            {
                return;
            }

            DocumentDeleted?.Invoke(this, EventArgs.Empty);
            await Task.CompletedTask;
        });
    }

    private void QueueDocumentReload()
    {
        if (_disposed || DateTime.UtcNow < _ignoreWatcherUntilUtc)
        {
            return;
        }

        var currentView = CurrentView;
        // Unsaved edits take priority: external changes are ignored while the view is dirty, so
        // the user's edits are not replaced.
        if (currentView is not null && currentView.IsDirty)
        {
            return;
        }

        CancellationToken reloadToken;
        // Each event cancels the pending reload and starts a new token, so a burst of events
        // closer together than 200 ms yields one reload.
        lock (_watcherGate)
        {
            _reloadDebounce?.Cancel();
            _reloadDebounce?.Dispose();
            _reloadDebounce = new CancellationTokenSource();
            reloadToken = _reloadDebounce.Token;
        }

        // Fire-and-forget; cancellation is caught inside DebouncedReloadAsync.
        _ = DebouncedReloadAsync(reloadToken);
    }

    private async Task DebouncedReloadAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Waits 200 ms; a newer event cancels this delay and throws
            // OperationCanceledException.
            await Task.Delay(200, cancellationToken);
            _scheduleUiWork(async () =>
            {
                try
                {
                    // Reloads whatever document is current when this runs on the UI thread.
                    await ReloadCurrentDocumentAsync();
                }
                catch
                {
                    // Ignore transient reload errors; user can retry or reopen the card.
                }
            });
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer file event.
        }
    }

    private void StopWatchingCurrentDocument()
    {
        lock (_watcherGate)
        {
            // Cancels any pending debounced reload before the watcher is disposed.
            _reloadDebounce?.Cancel();
            _reloadDebounce?.Dispose();
            _reloadDebounce = null;
        }

        _documentWatcher?.Dispose();
        _documentWatcher = null;
    }

    private bool IsCurrentDocument(CardDocumentInfo document)
    {
        var current = CurrentDocument;
        // Paths are compared ignoring case, so "Docs/A.md" and "docs/a.md" count as the same
        // document.
        return current is not null
               && string.Equals(current.AbsolutePath, document.AbsolutePath, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<string> ReadMarkdownWithRetryAsync(CardDocumentInfo document)
    {
        Exception? last = null;
        // Up to 5 attempts, 75 ms apart, ride out transient IOExceptions. Only IOException is
        // retried; any other error propagates at once.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                return await _cardDocuments.ReadMarkdownAsync(document);
            }
            catch (IOException ex)
            {
                last = ex;
                await Task.Delay(75);
            }
        }

        // After five failures the last IOException is rethrown.
        throw last ?? new IOException($"Could not read {document.AbsolutePath}.");
    }

    /// <summary>
    /// Returns the first card whose normalized BackingDoc equals relativePath ignoring case.
    /// relativePath must already be normalized, since only the card side is normalized here.
    /// </summary>
    internal static CardRecord? FindCardByDocumentPath(DodaluState state, string relativePath)
        => state.Cards.FirstOrDefault(card =>
            string.Equals(NormalizeRelativeProjectPath(card.BackingDoc), relativePath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Turns a saved reference into a document. A card id is honoured only if that card's backing
    /// doc matches the path and the file exists. Otherwise the file is checked on disk and a card
    /// is matched by path, falling back to an empty card id and the file name as title. Returns
    /// null for a blank path or a missing file.
    /// </summary>
    private static CardDocumentInfo? ResolveDocumentRef(string projectRoot, DodaluState state, ProjectShellDocumentRef entry)
    {
        var relativePath = NormalizeRelativeProjectPath(entry.RelativePath);
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(entry.CardId))
        {
            var cardById = state.Cards.FirstOrDefault(card => string.Equals(card.Id, entry.CardId, StringComparison.OrdinalIgnoreCase));
            if (cardById is not null
                && string.Equals(NormalizeRelativeProjectPath(cardById.BackingDoc), relativePath, StringComparison.OrdinalIgnoreCase))
            {
                var absoluteById = Path.GetFullPath(Path.Combine(projectRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
                if (File.Exists(absoluteById))
                {
                    return new CardDocumentInfo(cardById.Id, cardById.Title, relativePath, absoluteById, entry.Anchor);
                }
            }
        }

        var absolutePath = Path.GetFullPath(Path.Combine(projectRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!File.Exists(absolutePath))
        {
            return null;
        }

        var card = FindCardByDocumentPath(state, relativePath);
        return new CardDocumentInfo(
            card?.Id ?? "",
            card?.Title ?? Path.GetFileNameWithoutExtension(absolutePath),
            relativePath,
            absolutePath,
            entry.Anchor);
    }

    internal static string NormalizeRelativeProjectPath(string? path)
    {
        // Blank or null input becomes "" so callers can test with IsNullOrWhiteSpace.
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        return MarkdownDocumentLinkResolver.NormalizeRelativeProjectPath(path);
    }

    /// <summary>
    /// Resolves a single link against the current document's path without checking the disk.
    /// </summary>
    internal static ResolvedMarkdownDocumentLink? ResolveDocumentHref(CardDocumentInfo currentDocument, string href)
        => MarkdownDocumentLinkResolver.Resolve(currentDocument.RelativePath, href);

    internal static ResolvedMarkdownDocumentLink? ResolveExistingDocumentHref(
        string projectRoot,
        CardDocumentInfo currentDocument,
        string href)
    {
        // Returns the first candidate whose file exists under the project root, or null if none
        // does.
        foreach (var candidate in MarkdownDocumentLinkResolver.ResolveCandidates(currentDocument.RelativePath, href))
        {
            var absolutePath = Path.GetFullPath(Path.Combine(
                projectRoot,
                candidate.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (File.Exists(absolutePath))
            {
                return candidate;
            }
        }

        return null;
    }

    private static DocumentReference SplitDocumentReference(string value)
    {
        // Backslashes become slashes before splitting, and only the first '#' separates path from
        // anchor: "a\b.md#x#y" gives path "a/b.md" and anchor "x#y". With no '#' the anchor is
        // null.
        var normalized = value.Replace('\\', '/');
        var parts = normalized.Split('#', 2);
        return new DocumentReference(parts[0], parts.Length == 2 ? parts[1] : null);
    }
}
