/*
 * Runs the main window's card and bucket editing flows: creating, moving, editing and deleting
 * cards and buckets, and switching board features that affect archived cards. Most actions reload
 * the project state, ask the user through a dialog where needed, send a command through the
 * dashboard controller or the mediator, and pass the controller's result to
 * ApplyDashboardCardCommandResultAsync. The two live editors share window state
 * (_liveCardEditActive, _liveEditCardId, _liveEditStageId, _deferredBoardStateAfterLiveEdit). They
 * set it and hold off watcher reloads for an hour while their dialog is open. In finally blocks
 * they clear it and cut the hold-off to LocalStateWriteSuppress. A delete requested from inside an
 * editor runs only after its dialog has closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using MarkView.Avalonia;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Creates a card titled "New card" in the bucket and opens the live editor on it with
    /// createdInThisSession set, so a delete from that editor skips the confirmation prompt.
    /// </summary>
    private async Task CreateCardInBucketAsync(string projectRoot, string bucketId, Control launcher)
    {
        var created = await _dashboardController!.CreateCardInBucketAsync(projectRoot, bucketId, "New card");
        await ApplyDashboardCardCommandResultAsync(projectRoot, created);

        // The result is applied before this check so that failed or rejected outcomes are still
        // handled. Only an applied result that carries the new card goes on to the editor.
        if (created.Outcome != DashboardCardCommandOutcome.Applied || created.Card is null)
        {
            return;
        }

        // The editor opens from the new card's own control when the dashboard view can prepare
        // one. If the host does not hold a DashboardView, or no control comes back, the caller's
        // launcher is used instead.
        var dashboardView = _dashboardContentHost.Content as DashboardView;
        var editorLauncher = dashboardView is null
            ? launcher
            : await dashboardView.PrepareCardEditLauncherAsync(created.Card.Id) ?? launcher;

        await OpenLiveCardEditorAsync(projectRoot, created.Card, editorLauncher, createdInThisSession: true);
    }

    private async Task MoveCardsIntoBucketAsync(
        string projectRoot,
        IReadOnlyList<string> cardIds,
        string bucketId,
        string? beforeCardId)
    {
        // Passes the move straight to the controller; beforeCardId is forwarded unchanged, null
        // included.
        var result = await _dashboardController!.MoveCardsIntoBucketAsync(projectRoot, cardIds, bucketId, beforeCardId);
        await ApplyDashboardCardCommandResultAsync(projectRoot, result);
    }

    private async Task EditCardAsync(string projectRoot, CardRecord card, Control? launcher = null)
    {
        // Buckets are stored as cards, so this routes them to the bucket editor and everything
        // else to the card editor.
        if (DodaluBoardRules.IsBucket(card))
        {
            await EditBucketAsync(projectRoot, card, launcher);
            return;
        }

        await OpenLiveCardEditorAsync(projectRoot, card, launcher);
    }

    private async Task EditBucketAsync(string projectRoot, CardRecord bucket, Control launcher)
    {
        await OpenLiveBucketEditorAsync(projectRoot, bucket, launcher);
    }

    private async Task OpenLiveBucketEditorAsync(string projectRoot, CardRecord bucket, Control launcher)
    {
        // Reloads so the editor starts from stored values rather than a possibly stale board copy,
        // falling back to the passed bucket when its id (matched case-insensitively) is no longer
        // in the state.
        var latest = await _projects.LoadStateAsync(projectRoot);
        var working = latest.Cards.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, bucket.Id, StringComparison.OrdinalIgnoreCase)) ?? bucket;

        _liveCardEditActive = true;
        _liveEditCardId = working.Id;
        _liveEditStageId = null;
        _deferredBoardStateAfterLiveEdit = null;
        // The hour-long hold-off keeps the file watcher from reloading the board while the dialog
        // is open; each patch renews it, and the finally block replaces it with the short write
        // window.
        _projectStateWatcher!.SuppressReloadsFor(TimeSpan.FromHours(1));

        var deleted = false;
        try
        {
            deleted = await BucketCreateDialog.ShowLiveAsync(
                this,
                working.Title,
                working.Tags,
                latest.Tags,
                launcher,
                async patch =>
                {
                    _projectStateWatcher!.SuppressReloadsFor(TimeSpan.FromHours(1));

                    // Title and tags are written only when they differ from working. Null is
                    // passed for the three other field arguments, which a bucket edit does not
                    // touch.
                    if (!BucketFieldsMatch(working, patch))
                    {
                        var result = await _dashboardController!.UpdateCardAsync(
                            projectRoot,
                            working,
                            patch.Title,
                            null,
                            null,
                            patch.TagIds,
                            null);
                        await ApplyDashboardCardCommandResultAsync(projectRoot, result);
                        // working is updated to the patch values so that the next patch from the
                        // same dialog is compared against what was just sent.
                        working.Title = patch.Title;
                        working.Tags = patch.TagIds.ToList();
                    }

                    // Runs on every patch, including ones that made no title or tag change; the
                    // helper returns early when the stage is blank or unchanged.
                    await ApplyLiveStageIfChangedAsync(projectRoot, working, patch.StageId);
                },
                OpenManageTagsReturningCatalogAsync,
                allowDelete: true,
                latest.Features.UsesCardArchive,
                latest.Stages,
                DodaluBoardRules.GetParentStageId(latest, working));
        }
        finally
        {
            _liveCardEditActive = false;
            _liveEditCardId = null;
            _liveEditStageId = null;
            // Swaps the hour-long hold-off for a short window so the editor's own writes do not
            // trigger a reload right after closing.
            _projectStateWatcher!.SuppressReloadsUntil(DateTimeOffset.UtcNow.Add(LocalStateWriteSuppress));
            // The deferred state is read and cleared before the await, and it is applied only if
            // the window still shows the same project.
            var deferred = _deferredBoardStateAfterLiveEdit;
            _deferredBoardStateAfterLiveEdit = null;
            if (deferred is not null
                && string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
            {
                await RefreshDashboardStateAsync(projectRoot, deferred);
            }
        }

        if (!deleted)
        {
            return;
        }

        // The delete choice is acted on from fresh state: if the bucket is gone or no longer a
        // bucket, nothing happens.
        var refreshed = await _projects.LoadStateAsync(projectRoot);
        var updated = refreshed.Cards.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, working.Id, StringComparison.OrdinalIgnoreCase));
        if (updated is null || !DodaluBoardRules.IsBucket(updated))
        {
            return;
        }

        // A bucket with active children goes to the dialog that asks what to do with them; an
        // empty one takes the plain card removal path, with confirmation.
        if (DodaluBoardRules.ActiveChildCount(refreshed, updated.Id) > 0)
        {
            await DeleteBucketAsync(projectRoot, updated, launcher);
        }
        else
        {
            await RemoveCardAsync(projectRoot, updated, skipConfirm: false);
        }
    }

    private async Task DeleteBucketAsync(string projectRoot, CardRecord bucket, Control? launcher)
    {
        // Reloads and re-checks, because this is also reached after an editor closes and the
        // bucket may have changed or vanished.
        var state = await _projects.LoadStateAsync(projectRoot);
        var working = state.Cards.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, bucket.Id, StringComparison.OrdinalIgnoreCase));
        if (working is null || !DodaluBoardRules.IsBucket(working))
        {
            return;
        }

        // Active children are non-archived cards whose parent is this bucket; archived children do
        // not count here.
        var activeChildren = state.Cards
            .Where(card => !card.IsArchived && (card.Parent?.IsBucket(working.Id) ?? false))
            .ToList();

        if (activeChildren.Count == 0)
        {
            await RemoveCardAsync(projectRoot, working, skipConfirm: false);
            return;
        }

        string? targetStageId = null;
        BucketChildDisposition disposition;
        var bucketStageId = DodaluBoardRules.GetParentStageId(state, working);
        // Puts the bucket's own stage first and the rest by Index. For example, with stages at
        // indexes 0, 1 and 2 and the bucket in index 2, the order is 2, 0, 1.
        var orderedStages = state.Stages
            .OrderBy(item => string.Equals(item.Id, bucketStageId, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(item => item.Index)
            .ToList();
        var choice = await RemoveColumnDialog.ShowAsync(
            this,
            working.Title,
            orderedStages,
            state.Features.UsesCardArchive,
            CurrentDialogPlacement,
            launcher,
            "Delete bucket",
            $"“{DashboardView.DisplayCardTitle(working)}” contains cards. Choose what to do with them before deleting the bucket.",
            "Move Cards to a Stage",
            "Delete");
        // A null choice means the dialog was dismissed, so the bucket stays.
        if (choice is null)
        {
            return;
        }

        switch (choice.Disposition)
        {
            case RemoveColumnDisposition.MoveCards:
                // A move without a target stage cancels the whole delete rather than falling back
                // to another disposition.
                if (string.IsNullOrWhiteSpace(choice.TargetStageId))
                {
                    return;
                }

                disposition = BucketChildDisposition.MoveToParentStage;
                targetStageId = choice.TargetStageId;
                break;
            case RemoveColumnDisposition.DeleteCards:
                disposition = BucketChildDisposition.Delete;
                break;
            // Any disposition other than move or delete maps to archiving the children.
            default:
                disposition = BucketChildDisposition.Archive;
                break;
        }

        var deleteResult = await _dashboardController!.DeleteBucketAsync(
            projectRoot,
            working.Id,
            disposition,
            targetStageId);
        await ApplyDashboardCardCommandResultAsync(projectRoot, deleteResult);
    }

    private async Task OpenLiveCardEditorAsync(
        string projectRoot,
        CardRecord card,
        Control? launcher,
        bool createdInThisSession = false)
    {
        // Reloads the card by id (case-insensitive), falling back to the passed record, so edits
        // start from stored values.
        var latest = await _projects.LoadStateAsync(projectRoot);
        var working = latest.Cards.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, card.Id, StringComparison.OrdinalIgnoreCase)) ?? card;
        // Captured before any save, because SaveLiveCardEditAsync overwrites working.BackingDoc as
        // patches arrive.
        var initialBackingDoc = working.BackingDoc;

        _liveCardEditActive = true;
        _liveEditCardId = working.Id;
        _liveEditStageId = null;
        _deferredBoardStateAfterLiveEdit = null;
        _projectStateWatcher!.SuppressReloadsFor(TimeSpan.FromHours(1));

        GetCardEffortResult? effortData = null;
        // Effort data is fetched only when the board uses effort. When it does not, the editor
        // gets null estimates and entries, and all four effort callbacks are null.
        if (latest.Features.UsesEffort)
        {
            effortData = await _mediator.Send(new GetCardEffortRequest(projectRoot, working.Id));
        }

        // Opening the spec and the show-on-face, reorder and copy-confirm attachment callbacks go
        // through the editor session.
        var session = new CardEditorSession
        {
            InitialBackingDoc = initialBackingDoc,
            Working = working,
            Context = new CardEditContext { Card = working, Owner = this, ProjectRoot = projectRoot },
        };

        bool deleted;
        try
        {
            // Each patch from the dialog is saved at once through SaveLiveCardEditAsync, which
            // mutates the same working record. The dialog's result is true only when the user
            // asked to delete the card.
            deleted = await CardEditDialog.ShowLiveAsync(
            this,
            projectRoot,
            working.Title,
            working.Summary,
            working.BackingDoc,
            working.Tags,
            latest.Tags,
            launcher,
            async patch => await SaveLiveCardEditAsync(projectRoot, working, latest, patch),
            OpenManageTagsReturningCatalogAsync,
            session.OpenBackingDocumentAsync,
            latest.SpecDocumentsDirectory,
            latest.SummaryDisplayLength,
            allowDelete: true,
            latest.Features.UsesCardArchive,
            latest.Stages,
            DodaluBoardRules.GetParentStageId(latest, working),
            latest.Features.UsesEffort,
            latest.EffortSuffix,
            working.Id,
            effortData?.Snapshot.InitialEstimate,
            effortData?.Entries,
            latest.Features.UsesEffort
                ? estimate => SetInitialEstimateAsync(projectRoot, working.Id, estimate)
                : null,
            latest.Features.UsesEffort
                ? result => AddWorkFaceEntryAsync(projectRoot, working.Id, result)
                : null,
            latest.Features.UsesEffort
                ? (entryId, result) => EditWorkFaceEntryAsync(projectRoot, working.Id, entryId, result)
                : null,
            latest.Features.UsesEffort
                ? entryId => DeleteWorkFaceEntryAsync(projectRoot, working.Id, entryId)
                : null,
            initialAttachments: working.Attachments,
            addAttachmentFilesAsync: (sourcePaths, source) =>
                AddAttachmentsAsync(projectRoot, working.Id, sourcePaths, source),
            addAttachmentPasteAsync: (pngBytes, extension) =>
                AddClipboardImageAttachmentAsync(projectRoot, working.Id, pngBytes, extension),
            removeAttachmentAsync: (relativePath, deleteBackingFile) =>
                RemoveAttachmentAsync(projectRoot, working.Id, relativePath, deleteBackingFile),
            setAttachmentShowOnFaceAsync: session.SetAttachmentShowOnFaceAsync,
            confirmAttachmentCopyAsync: session.Context.ConfirmAttachmentCopyAsync,
            reorderAttachmentsAsync: session.ReorderAttachmentsAsync);
        }
        finally
        {
            _liveCardEditActive = false;
            _liveEditCardId = null;
            _liveEditStageId = null;
            _projectStateWatcher!.SuppressReloadsUntil(DateTimeOffset.UtcNow.Add(LocalStateWriteSuppress));
            // Any deferred state is discarded rather than applied. Instead, when the same project
            // is still open, a fresh load refreshes the dashboard after every editor close.
            _deferredBoardStateAfterLiveEdit = null;
            if (string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
            {
                var refreshed = await _projects.LoadStateAsync(projectRoot);
                await RefreshDashboardStateAsync(projectRoot, refreshed);
            }
        }

        if (deleted)
        {
            // The delete runs after the finally block, so live-edit flags are already cleared. A
            // card created in this session is removed without the confirmation prompt.
            await RemoveCardAsync(projectRoot, working, skipConfirm: createdInThisSession);
        }
    }

    private async Task SaveLiveCardEditAsync(
        string projectRoot,
        CardRecord working,
        DodaluState latest,
        CardLiveEditPatch patch)
    {
        _projectStateWatcher!.SuppressReloadsFor(TimeSpan.FromHours(1));

        // Compared before working is updated. Paths are normalized and case-insensitive, so
        // "\specs\a.md " and "specs/a.md" count as unchanged.
        var oldBacking = working.BackingDoc;
        var backingChanged = !string.Equals(
            NormalizeOptionalPath(oldBacking),
            NormalizeOptionalPath(patch.BackingDoc),
            StringComparison.OrdinalIgnoreCase);

        if (!CardFieldsMatch(working, patch))
        {
            var result = await _dashboardController!.UpdateCardAsync(
                projectRoot,
                working,
                patch.Title,
                patch.Summary,
                patch.BackingDoc,
                patch.TagIds,
                null);
            await ApplyDashboardCardCommandResultAsync(projectRoot, result);
            // Mirrors the written fields onto working so later patches and the stage step see the
            // saved values.
            working.Title = patch.Title;
            working.Summary = patch.Summary;
            working.BackingDoc = patch.BackingDoc;
            working.Tags = patch.TagIds.ToList();
        }

        // replacedOrMissing is true when the backing path changed and the old one sat in an
        // organize subfolder. organizeFolderDeleted also requires the old spec to be missing on
        // disk or the new backing to be a folder backing.
        CloseStaleBackingDocument(
            projectRoot,
            oldBacking,
            patch.BackingDoc,
            replacedOrMissing: backingChanged
            && BackingDocumentConventions.IsOrganizeSubfolderPath(oldBacking),
            organizeFolderDeleted: backingChanged
            && BackingDocumentConventions.IsOrganizeSubfolderPath(oldBacking)
            && (!BackingDocumentExists(projectRoot, oldBacking)
                || BackingDocumentConventions.IsFolderBacking(patch.BackingDoc)
                || !backingChanged));

        await ApplyLiveStageIfChangedAsync(projectRoot, working, patch.StageId);
    }

    private async Task ApplyLiveStageIfChangedAsync(string projectRoot, CardRecord working, string stageId)
    {
        // A blank stage id means the patch carries no stage, so no move is attempted.
        if (string.IsNullOrWhiteSpace(stageId))
        {
            return;
        }

        // Reloads to compare against the card's stored parent stage, since working may not reflect
        // moves made by earlier patches.
        var latest = await _projects.LoadStateAsync(projectRoot);
        var canonical = latest.Cards.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, working.Id, StringComparison.OrdinalIgnoreCase));
        if (canonical is null)
        {
            return;
        }

        if (string.Equals(
                DodaluBoardRules.GetParentStageId(latest, canonical),
                stageId,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var moveResult = await _dashboardController!.MoveCardStageAsync(
            projectRoot,
            canonical,
            stageId,
            beforeCardId: null);
        // On any outcome other than an applied move with state, the result goes to the normal
        // result handler and working is left as is.
        if (moveResult.Outcome is not DashboardCardCommandOutcome.Applied || moveResult.State is null)
        {
            await ApplyDashboardCardCommandResultAsync(projectRoot, moveResult);
            return;
        }

        // On success, working's parent is set to the new stage. The result handler is skipped
        // here: the board gets a live-edit preview from a fresh load, under a short reload
        // hold-off for this write.
        working.Parent = CardParent.ForStage(stageId);
        _projectStateWatcher!.SuppressReloadsFor(LocalStateWriteSuppress);
        ApplyLiveEditBoardPreview(await _projects.LoadStateAsync(projectRoot));
    }

    private static bool CardFieldsMatch(CardRecord working, CardLiveEditPatch patch)
    {
        // Null and "" count as equal. Title and summary compare case-sensitively, and the backing
        // path is normalized and compared case-insensitively.
        return string.Equals(working.Title ?? "", patch.Title ?? "", StringComparison.Ordinal)
               && string.Equals(working.Summary ?? "", patch.Summary ?? "", StringComparison.Ordinal)
               && string.Equals(
                   NormalizeOptionalPath(working.BackingDoc),
                   NormalizeOptionalPath(patch.BackingDoc),
                   StringComparison.OrdinalIgnoreCase)
               && TagsMatch(working.Tags, patch.TagIds);
    }

    private static bool BucketFieldsMatch(CardRecord working, BucketLiveEditPatch patch)
    {
        // Buckets are compared only on title and tags, matching what the bucket editor can change.
        return string.Equals(working.Title ?? "", patch.Title ?? "", StringComparison.Ordinal)
               && TagsMatch(working.Tags, patch.TagIds);
    }

    /// <summary>
    /// Order matters and case does not, and null equals an empty list: ["a","b"] matches ["A","B"]
    /// but not ["b","a"].
    /// </summary>
    private static bool TagsMatch(IReadOnlyList<string>? left, IReadOnlyList<string>? right)
    {
        var a = left ?? [];
        var b = right ?? [];
        if (a.Count != b.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Count; i++)
        {
            if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Blank becomes null; otherwise the path is trimmed, backslashes become slashes and leading
    /// slashes are dropped, so " \docs\x.md" gives "docs/x.md".
    /// </summary>
    private static string? NormalizeOptionalPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        return path.Trim().Replace('\\', '/').TrimStart('/');
    }

    private static bool BackingDocumentExists(string projectRoot, string backingDoc)
    {
        // Only versioned markdown paths are checked; any other path reports false even if a file
        // exists there.
        if (!BackingDocumentConventions.IsVersionedMarkdownPath(backingDoc))
        {
            return false;
        }

        var normalized = BackingDocumentConventions.NormalizePath(backingDoc);
        // The relative path is resolved under projectRoot with the platform separator before
        // checking the disk.
        return File.Exists(Path.GetFullPath(
            Path.Combine(projectRoot, normalized.Replace('/', Path.DirectorySeparatorChar))));
    }

    /// <summary>
    /// After an edit moved a card's spec out of its card folder, the document pane stops showing
    /// the old spec; when that folder went away, it also stops showing any other document from it
    /// that is gone from disk. The card's new document stays open.
    /// </summary>
    private void CloseStaleBackingDocument(
        string projectRoot,
        string? oldBacking,
        string? newBacking,
        bool replacedOrMissing,
        bool organizeFolderDeleted)
    {
        var oldPath = NormalizeOptionalPath(oldBacking);
        // With no old spec there is nothing that could be stale.
        if (oldPath is null)
        {
            return;
        }

        if (replacedOrMissing)
        {
            CloseCardDocumentIfShowing(oldPath);
        }

        // The pane may be showing a different document from the same card folder than the old spec
        // itself.
        var shownPath = NormalizeOptionalPath(_cardDocumentPane!.CurrentDocument?.RelativePath);
        // The card folder is everything up to the old spec's own file name.
        var oldFolder = oldPath[..(oldPath.LastIndexOf('/') + 1)];
        // For example, old spec "cards/abc/spec.md" gives folder "cards/abc/". A shown
        // "cards/abc/notes.md" is closed only if the folder was deleted, it is not the new
        // backing, and it no longer exists on disk. An old spec with no slash gives an empty
        // folder and closes nothing.
        if (!organizeFolderDeleted
            || shownPath is null
            || oldFolder.Length == 0
            || !shownPath.StartsWith(oldFolder, StringComparison.OrdinalIgnoreCase)
            || string.Equals(shownPath, NormalizeOptionalPath(newBacking), StringComparison.OrdinalIgnoreCase)
            || BackingDocumentExists(projectRoot, shownPath))
        {
            return;
        }

        CloseCardDocument();
    }

    private void CloseCardDocumentIfShowing(string relativePath)
    {
        // Closes the pane only when its current document is the given path after both are
        // normalized and compared case-insensitively.
        var current = _cardDocumentPane!.CurrentDocument;
        if (current is null || string.IsNullOrWhiteSpace(relativePath))
        {
            return;
        }

        var shownPath = NormalizeOptionalPath(current.RelativePath);
        var stalePath = NormalizeOptionalPath(relativePath);
        if (!string.Equals(shownPath, stalePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        CloseCardDocument();
    }

    private async Task OpenManageTagsAsync(Control? launcher = null)
    {
        // Opens the board edit pane on its tags tab; the launcher argument is not used.
        await EnsureBoardEditTagsTabAsync();
    }

    private async Task EnsureBoardEditTagsTabAsync()
    {
        // Without an open project there is no board to edit.
        if (string.IsNullOrWhiteSpace(_currentProjectRoot))
        {
            return;
        }

        // Entering board-edit mode updates the header, title, search chrome and the live dashboard
        // view before the pane opens. The toggle button is set only if it is not already checked.
        if (!_isBoardEditing)
        {
            _isBoardEditing = true;
            UpdateBoardEditButtonAppearance();
            UpdateHeaderToolVisibility();
            UpdateProjectTitleDisplay(false);
            UpdateBoardSearchChrome();
            if (_dashboardContentHost.Content is DashboardView liveView)
            {
                liveView.IsBoardEditing = true;
            }

            if (!_boardEditButton.IsChecked.GetValueOrDefault())
            {
                _boardEditButton.IsChecked = true;
            }

            await OpenBoardEditPaneAsync();
        }
        else if (!_boardEditDock.IsVisible || _boardEditFlyout is null)
        {
            await OpenBoardEditPaneAsync();
        }

        _boardEditFlyout?.SelectTagsTab();
    }

    /// <summary>
    /// Tag-management callback for both editors. It opens the tags tab, waits for the board edit
    /// pane to finish, and returns the reloaded tag catalog, or null when there is no project or
    /// the pane did not open.
    /// </summary>
    private async Task<IReadOnlyList<TagDefinition>?> OpenManageTagsReturningCatalogAsync(Control launcher)
    {
        if (string.IsNullOrWhiteSpace(_currentProjectRoot))
        {
            return null;
        }

        // Captured so that a project switch while the pane is open can be detected after the wait.
        var projectRoot = _currentProjectRoot;
        // Created before the pane opens so it exists while the pane is up. Continuations run
        // asynchronously, so whatever completes it does not run this method's remainder inline.
        _boardEditClosedTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await EnsureBoardEditTagsTabAsync();
        // If the pane did not become visible, nothing would complete the wait, so the source is
        // dropped and null is returned.
        if (!_boardEditDock.IsVisible)
        {
            _boardEditClosedTcs = null;
            return null;
        }

        await _boardEditClosedTcs.Task;
        // The user switched projects during the wait, so a catalog from the old project would be
        // wrong for the editor.
        if (!string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var state = await _projects.LoadStateAsync(projectRoot);
        return state.Tags;
    }

    private async Task RemoveCardAsync(string projectRoot, CardRecord card, bool skipConfirm = false)
    {
        var state = await _projects.LoadStateAsync(projectRoot);
        // The permanent-delete prompt appears only when the board has no archive and the caller
        // did not skip it; with archive on, the controller is called without asking.
        if (!state.Features.UsesCardArchive && !skipConfirm)
        {
            var title = DashboardView.DisplayCardTitle(card);
            var confirmed = await ConfirmDialog.ShowAsync(
                this,
                "Delete card?",
                $"Permanently delete “{title}” from the board? Spec and files in the card folder are removed; other project links are left alone.",
                "Delete",
                cancelText: "Cancel",
                placement: CurrentDialogPlacement);
            if (!confirmed)
            {
                return;
            }
        }

        var result = await _dashboardController!.RemoveCardAsync(projectRoot, card);
        await ApplyDashboardCardCommandResultAsync(projectRoot, result);
    }

    private async Task DeleteArchivedCardAsync(string projectRoot, CardRecord card)
    {
        var title = DashboardView.DisplayCardTitle(card);
        // Archived cards are always confirmed, whatever the board's features.
        var confirmed = await ConfirmDialog.ShowAsync(
            this,
            "Delete archived card?",
            $"Permanently delete “{title}”? Spec and files in the card folder are removed; other project links are left alone.",
            "Delete",
            cancelText: "Cancel",
            placement: CurrentDialogPlacement);
        if (!confirmed)
        {
            return;
        }

        var result = await _dashboardController!.DeleteCardsAsync(projectRoot, [card.Id]);
        await ApplyDashboardCardCommandResultAsync(projectRoot, result);
    }

    private async Task DeleteAllArchivedCardsAsync(string projectRoot, Control launcher)
    {
        var state = await _projects.LoadStateAsync(projectRoot);
        // With no archived cards the method returns before showing any prompt.
        var archived = state.Cards.Where(card => card.IsArchived).ToList();
        if (archived.Count == 0)
        {
            return;
        }

        // One card reads "1 archived card"; three read "3 archived cards".
        var label = archived.Count == 1
            ? "1 archived card"
            : $"{archived.Count} archived cards";
        var confirmed = await ConfirmDialog.ShowAsync(
            this,
            "Delete all archived cards?",
            $"Permanently delete {label}? Specs and files in each card folder are removed; other project links are left alone.",
            "Delete",
            cancelText: "Cancel",
            placement: CurrentDialogPlacement,
            launcher: launcher);
        if (!confirmed)
        {
            return;
        }

        var result = await _dashboardController!.DeleteCardsAsync(projectRoot, archived.Select(card => card.Id).ToList());
        await ApplyDashboardCardCommandResultAsync(projectRoot, result);
    }

    private async Task DeleteVisibleCardsAsync(
        string projectRoot,
        string stageTitle,
        IReadOnlyList<string> cardIds,
        Control launcher)
    {
        // An empty selection does nothing, so no prompt appears for zero cards.
        if (cardIds.Count == 0)
        {
            return;
        }

        var state = await _projects.LoadStateAsync(projectRoot);
        // When the board uses archive, the same controller call is sent without a confirmation.
        if (state.Features.UsesCardArchive)
        {
            var archiveResult = await _dashboardController!.DeleteVisibleCardsAsync(projectRoot, cardIds);
            await ApplyDashboardCardCommandResultAsync(projectRoot, archiveResult);
            return;
        }

        // Two ids in stage "Done" read "Permanently delete 2 cards from “Done”?"; a blank stage
        // title drops the "from" part.
        var label = cardIds.Count == 1 ? "1 card" : $"{cardIds.Count} cards";
        var stageSuffix = string.IsNullOrWhiteSpace(stageTitle) ? "" : $" from “{stageTitle}”";
        var confirmed = await ConfirmDialog.ShowAsync(
            this,
            "Delete cards?",
            $"Permanently delete {label}{stageSuffix}? Specs and files in each card folder are removed; other project links are left alone.",
            "Delete",
            cancelText: "Cancel",
            placement: CurrentDialogPlacement,
            launcher: launcher);
        if (!confirmed)
        {
            return;
        }

        var result = await _dashboardController!.DeleteVisibleCardsAsync(projectRoot, cardIds);
        await ApplyDashboardCardCommandResultAsync(projectRoot, result);
    }

    private async Task<bool> TrySetBoardFeaturesAsync(string projectRoot, BoardFeatures desired)
    {
        var state = await _projects.LoadStateAsync(projectRoot);
        // A prompt is needed only when archive is being turned off while archived cards exist;
        // every other feature change is saved directly.
        if (state.Features.UsesCardArchive && !desired.UsesCardArchive)
        {
            var archived = state.Cards.Where(card => card.IsArchived).ToList();
            if (archived.Count > 0)
            {
                var orderedStages = state.Stages.OrderBy(stage => stage.Index).ToList();
                var choice = await DisableArchiveDialog.ShowAsync(
                    this,
                    archived.Count,
                    orderedStages,
                    CurrentDialogPlacement,
                    _boardEditButton);
                // Returning false leaves the board features unchanged: the dialog was dismissed, a
                // move had no target, or the delete was not confirmed.
                if (choice is null)
                {
                    return false;
                }

                if (choice.Disposition == DisableArchiveDisposition.MoveToColumn)
                {
                    if (string.IsNullOrWhiteSpace(choice.TargetStageId))
                    {
                        return false;
                    }

                    // Goes through the mediator directly rather than the controller, so no command
                    // result is applied; the refresh at the end updates the board.
                    await _mediator.Send(new MoveCardsToStageRequest(
                        projectRoot,
                        archived.Select(card => card.Id).ToList(),
                        choice.TargetStageId!));
                }
                else
                {
                    var confirmed = await ConfirmDialog.ShowAsync(
                        this,
                        "Delete archived cards?",
                        $"Permanently delete {archived.Count} archived card(s) before turning off archive? Specs and files in each card folder are removed.",
                        "Delete",
                        cancelText: "Cancel",
                        placement: CurrentDialogPlacement,
                        launcher: _boardEditButton);
                    if (!confirmed)
                    {
                        return false;
                    }

                    await _mediator.Send(new DeleteCardsRequest(
                        projectRoot,
                        archived.Select(card => card.Id).ToList()));
                }
            }
        }

        // Features are written only after the archived cards have been moved or deleted, and the
        // board is then refreshed.
        await _mediator.Send(new UpdateBoardFeaturesRequest(projectRoot, desired.Clone()));
        await RefreshBoardAfterFeaturesChangeAsync(projectRoot);
        return true;
    }
}
