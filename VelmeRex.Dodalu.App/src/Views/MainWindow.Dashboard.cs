/*
 * Drives the board side of the main window. It reloads and redraws project board state after local
 * writes, controller commands, feature changes and reloads from outside the window. It keeps a
 * per-project undo history in which each entry is marked local or external, and can restore
 * backing files as part of an undo. It routes keyboard and wheel shortcuts for undo/redo, help,
 * arrow navigation and UI zoom, and debounces saving of the zoom level. It also shows and closes
 * the card-document and help panes, saving their layout into the project's shell session. Most
 * async paths compare _currentProjectRoot after awaiting so a result is dropped if the user has
 * switched boards meanwhile.
 */
using System.Text.Json;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.MetalChain;
using VelmeRex.MetalOculus.Avalonia;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class MainWindow
{
    /// <summary>
    /// Reloads state from disk and redraws the board after the project's feature set changes; the
    /// effort work file is loaded only when UsesEffort is on, otherwise an empty one is passed.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshBoardAfterFeaturesChangeAsync(string projectRoot)
    {
        var state = await _projects.LoadStateAsync(projectRoot);
        // Checked after the await because another board may have been opened while loading; the
        // comparison ignores case, as paths are compared this way throughout.
        if (!string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (_dashboardContentHost.Content is DashboardView dashboard)
        {
            var work = state.Features.UsesEffort
                ? await _workStore.LoadAsync(projectRoot)
                : DodaluWorkFile.CreateEmpty();
            dashboard.SetBoard(projectRoot, state, work);
        }

        // Runs even when no dashboard is hosted, so header tools still follow the new feature
        // flags.
        UpdateHeaderToolVisibility();
    }

    /// <summary>
    /// Reapplies a saved session to a freshly shown dashboard: card selection first, then the
    /// document pane only if it was open and had a document. Any exception is logged instead of
    /// thrown, so a bad session cannot block opening the board.
    /// </summary>
    private async System.Threading.Tasks.Task RestoreShellSessionAsync(
        string projectRoot,
        DodaluState state,
        DashboardView dashboard,
        ProjectShellSession session)
    {
        try
        {
            dashboard.RestoreCardSelection(session.SelectedCardIds, session.LastSelectedCardId);

            if (!session.DocsPaneOpen || session.CurrentDocument is null)
            {
                return;
            }

            var content = await _cardDocumentPane.RestoreSessionAsync(
                projectRoot,
                state,
                session.CurrentDocument,
                session.DocumentBackStack);
            if (content is not null)
            {
                // persistShell is false so restoring the session does not immediately write the
                // session back.
                await ShowCardDocumentAsync(content, persistShell: false);
            }
        }
        catch (Exception ex)
        {
            await DodaluLog.ErrorAsync("Could not restore shell session", ex, new Dictionary<string, string>
            {
                ["projectRoot"] = projectRoot
            });
        }
    }

    private async System.Threading.Tasks.Task MoveCardStageAsync(
        string projectRoot,
        CardRecord card,
        string targetStage,
        string? beforeCardId = null,
        bool insertAtPosition = false)
    {
        // The root is captured before the await, and the command result is applied against the
        // board the move was issued for.
        var relocatingRootProjectRoot = projectRoot;
        var result = await _dashboardController.MoveCardStageAsync(
            projectRoot,
            card,
            targetStage,
            beforeCardId,
            insertAtPosition);
        await ApplyDashboardCardCommandResultAsync(relocatingRootProjectRoot, result);
    }

    private async System.Threading.Tasks.Task MoveVisibleCardsAsync(
        string projectRoot,
        IReadOnlyList<string> cardIds,
        string targetStage,
        string? beforeCardId = null,
        bool insertAtPosition = false)
    {
        // Same pattern as MoveCardStageAsync: the controller does the move for the listed card ids
        // and the shared result handler redraws or reports.
        var relocatingRootProjectRoot = projectRoot;
        var result = await _dashboardController.MoveVisibleCardsAsync(
            projectRoot,
            cardIds,
            targetStage,
            beforeCardId,
            insertAtPosition);
        await ApplyDashboardCardCommandResultAsync(relocatingRootProjectRoot, result);
    }

    private async System.Threading.Tasks.Task AdjustSelectedCardTagsAsync(
        string projectRoot,
        IReadOnlyList<string> cardIds,
        string? addTagId,
        string? removeTagId)
    {
        // Either tag id may be null to only add or only remove; the controller decides the
        // outcome, and this method just applies it.
        var relocatingRootProjectRoot = projectRoot;
        var result = await _dashboardController.AdjustSelectedCardTagsAsync(
            projectRoot,
            cardIds,
            addTagId,
            removeTagId);
        await ApplyDashboardCardCommandResultAsync(relocatingRootProjectRoot, result);
    }

    /// <summary>
    /// Acts on two outcomes only: Refreshed with a state, and Failed. Any other outcome, or
    /// Refreshed with a null state, leaves the UI untouched.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyDashboardCardCommandResultAsync(
        string projectRoot,
        DashboardCardCommandResult result)
    {
        switch (result.Outcome)
        {
            case DashboardCardCommandOutcome.Refreshed when result.State is not null:
                // Suppresses the file watcher for LocalStateWriteSuppress so this window's own
                // write does not come back as a foreign reload and an external undo entry.
                _projectStateWatcher.SuppressReloadsFor(LocalStateWriteSuppress);
                if (_liveCardEditActive)
                {
                    // While a card is being edited live, the board gets a preview instead of a
                    // full SetBoard, so the editor is not rebuilt under the user.
                    ApplyLiveEditBoardPreview(result.State);
                }
                else
                {
                    await RefreshDashboardStateAsync(projectRoot, result.State);
                }
                break;
            case DashboardCardCommandOutcome.Failed:
                // Controller-supplied title and message win; the fixed strings are used only when
                // they are null.
                await ConfirmDialog.ShowMessageAsync(
                    this,
                    result.FailureTitle ?? "Could not update card",
                    result.FailureMessage ?? "Dodalu could not update this card.",
                    placement: DialogPlacementMode.NearLauncher);
                break;
        }
    }

    /// <summary>
    /// Called before the board store saves; beforeJson is the pre-save state. Suppression is
    /// applied for any project, but an undo entry is recorded only for the board currently open.
    /// </summary>
    private void OnBoardStoreBeforeUpdateSave(string projectRoot, byte[] beforeJson)
    {
        _projectStateWatcher.SuppressReloadsFor(LocalStateWriteSuppress);
        if (!string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _boardUndo.RecordLocal(projectRoot, beforeJson);
    }

    /// <summary>
    /// Handles a state change written by something other than this window. Other projects are
    /// ignored, live edits defer it, and an unchanged state is dropped.
    /// </summary>
    private async System.Threading.Tasks.Task OnForeignBoardStateReloadedAsync(string projectRoot, DodaluState state)
    {
        if (!string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (_liveCardEditActive)
        {
            // Kept rather than applied so the card being edited is not redrawn mid-edit.
            _deferredBoardStateAfterLiveEdit = state;
            return;
        }

        if (_dashboardContentHost.Content is DashboardView dashboard
            && dashboard.BoardState is { } displayedState)
        {
            // Equal states add no undo entry and cause no redraw, so a reload of identical content
            // leaves the history as it was.
            if (BoardStatesEqual(displayedState, state))
            {
                return;
            }

            // The currently displayed state is recorded as an external entry; undoing it later
            // asks for confirmation in UndoBoardAsync.
            _boardUndo.RecordExternal(projectRoot, displayedState);
        }

        await RefreshDashboardStateAsync(projectRoot, state);
        UpdateUndoRedoButtons();
    }

    /// <summary>
    /// Compares by serialising both states to UTF-8 JSON with the same options and comparing bytes.
    /// Equal bytes mean equal states; any serialised difference, including order within lists,
    /// counts as a change.
    /// </summary>
    private bool BoardStatesEqual(DodaluState left, DodaluState right)
    {
        var options = DodaluJsonOptions.Create();
        return JsonSerializer.SerializeToUtf8Bytes(left, options).AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(right, options));
    }

    /// <summary>
    /// Sends arrow keys to the project header only when the board shell is shown, the welcome
    /// screen is hidden, and focus is not already inside the dashboard, which handles its own
    /// arrows.
    /// </summary>
    private void OnDashboardKeyboardNavigate(object? sender, KeyEventArgs e)
    {
        if (!_dashboardShell.IsVisible || _welcomeHost.IsVisible)
        {
            return;
        }

        if (FocusManager?.GetFocusedElement() is Visual focused
            && _dashboardContentHost.Content is DashboardView dashboard
            && dashboard.IsVisualAncestorOf(focused))
        {
            return;
        }

        KeyboardFocusNavigation.TryHandleArrowKey(_projectHeader, e);
    }

    /// <summary>
    /// Ctrl+Z or Cmd+Z undoes and adding Shift redoes. It is skipped with no board open or while a
    /// markdown editor has focus, so the editor keeps its own text undo.
    /// </summary>
    private void OnBoardUndoRedoKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_dashboardShell.IsVisible
            || string.IsNullOrWhiteSpace(_currentProjectRoot)
            || IsMarkdownEditorFocused())
        {
            return;
        }

        // Reads as (no Ctrl and no Meta) or (key is not Z), because && binds tighter than ||.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Meta)
            || e.Key != Key.Z)
        {
            return;
        }

        // Marked handled before the fire-and-forget call so the key does not reach other handlers
        // while undo runs.
        e.Handled = true;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            _ = RedoBoardAsync();
        }
        else
        {
            _ = UndoBoardAsync();
        }
    }

    /// <summary>
    /// Opens help on F1, or on Ctrl/Cmd plus slash (main or numeric keypad) with no Shift or Alt.
    /// Already-handled keys and keys typed into the markdown editor are left alone.
    /// </summary>
    private void OnHelpKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || IsMarkdownEditorFocused())
        {
            return;
        }

        if (e.Key == Key.F1)
        {
            e.Handled = true;
            _ = OpenHelpAsync(CurrentHelpContextPage());
            return;
        }

        if ((!e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            || e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            || e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            return;
        }

        if (e.Key is not (Key.Divide or Key.OemQuestion))
        {
            return;
        }

        e.Handled = true;
        _ = OpenHelpAsync(CurrentHelpContextPage());
    }

    /// <summary>
    /// Picks the help page from the visible screen: board.md while the board shell is shown,
    /// boards.md otherwise.
    /// </summary>
    private string? CurrentHelpContextPage()
    {
        return _dashboardShell.IsVisible ? "board.md" : "boards.md";
    }

    /// <summary>
    /// Ctrl/Cmd+0 resets zoom to 1.0, plus and minus step through UiZoomLevels. Any Shift
    /// combination is ignored.
    /// </summary>
    private void OnUiZoomKeyDown(object? sender, KeyEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            return;
        }

        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            return;
        }

        switch (e.Key)
        {
            case Key.D0:
            case Key.NumPad0:
                e.Handled = true;
                ApplyUiZoom(1.0);
                break;
            case Key.Add:
            case Key.OemPlus:
                e.Handled = true;
                ApplyUiZoom(UiZoomLevels.StepUp(_uiZoom));
                break;
            case Key.Subtract:
            case Key.OemMinus:
                e.Handled = true;
                ApplyUiZoom(UiZoomLevels.StepDown(_uiZoom));
                break;
        }
    }

    /// <summary>
    /// Ctrl/Cmd plus wheel zooms. A positive delta on either axis steps up and a negative one steps
    /// down; Y is tested first, so Y&gt;0 with X&lt;0 zooms in. A zero delta is still marked
    /// handled but changes nothing.
    /// </summary>
    private void OnUiZoomPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            return;
        }

        e.Handled = true;
        if (e.Delta.Y > 0 || e.Delta.X > 0)
        {
            ApplyUiZoom(UiZoomLevels.StepUp(_uiZoom));
        }
        else if (e.Delta.Y < 0 || e.Delta.X < 0)
        {
            ApplyUiZoom(UiZoomLevels.StepDown(_uiZoom));
        }
    }

    /// <summary>
    /// Applies global UI zoom and optionally persists it to app settings.
    /// </summary>
    private void ApplyUiZoom(double zoom, bool persist = true)
    {
        // SetActive runs even when nothing else changes, so UiZoomLevels always holds the
        // normalised value.
        var normalized = UiZoomLevels.Normalize(zoom);
        UiZoomLevels.SetActive(normalized);

        // The early return needs both the field and the transform to match within 0.001. If only
        // one is stale, the transform is rewritten; zoom controls are resynced on either path.
        if (Math.Abs(_uiZoom - normalized) < 0.001 && Math.Abs(_uiZoomTransform.ScaleX - normalized) < 0.001)
        {
            SyncZoomControlsFromZoom();
            return;
        }

        _uiZoom = normalized;
        _uiZoomTransform.ScaleX = normalized;
        _uiZoomTransform.ScaleY = normalized;

        SyncZoomControlsFromZoom();

        if (!persist)
        {
            return;
        }

        // Debounces saving: each new zoom cancels the pending save. Three wheel ticks within 250
        // ms cancel the first two delays and store only the last level.
        _uiZoomSaveCts?.Cancel();
        _uiZoomSaveCts = new CancellationTokenSource();
        var token = _uiZoomSaveCts.Token;
        _ = PersistUiZoomAsync(normalized, token);
    }

    /// <summary>Shows "Dodalu" on Boards; the project's window title when a board is open.</summary>
    private void RefreshWindowTitle()
    {
        // The board title is used only when a project root is set and the board shell is visible;
        // otherwise the plain app name.
        var inBoard = !string.IsNullOrWhiteSpace(_currentProjectRoot) && _dashboardShell.IsVisible;
        Title = inBoard
            ? ProjectDashboardController.CreatePresentation(_projectDisplayName).WindowTitle
            : "Dodalu";
    }

    /// <summary>
    /// Waits 250 ms before saving; a cancellation during that wait is swallowed, so a superseded
    /// save just stops. Once the delay passes, the save itself is not given the token.
    /// </summary>
    private async System.Threading.Tasks.Task PersistUiZoomAsync(double zoom, CancellationToken cancellationToken)
    {
        try
        {
            await System.Threading.Tasks.Task.Delay(250, cancellationToken);
            await _appOptions.SetUiZoomAsync(zoom);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Walks up the visual tree from the focused element and returns true if any ancestor is an
    /// AvaloniaEdit TextEditor; no focused visual gives false.
    /// </summary>
    private bool IsMarkdownEditorFocused()
    {
        var focused = FocusManager?.GetFocusedElement() as Visual;
        while (focused is not null)
        {
            if (focused is AvaloniaEdit.TextEditor)
            {
                return true;
            }

            focused = focused.GetVisualParent();
        }

        return false;
    }

    /// <summary>
    /// Enables the undo and redo buttons from the current project's history and swaps tooltips
    /// between the shortcut hint and a nothing-to-do message.
    /// </summary>
    private void UpdateUndoRedoButtons()
    {
        var projectRoot = _currentProjectRoot;
        var canUndo = _boardUndo.CanUndo(projectRoot);
        var canRedo = _boardUndo.CanRedo(projectRoot);
        _undoButton.IsEnabled = canUndo;
        _redoButton.IsEnabled = canRedo;
        ToolTip.SetTip(_undoButton, canUndo
            ? "Undo (Ctrl+Z)"
            : "Nothing to undo");
        ToolTip.SetTip(_redoButton, canRedo
            ? "Redo (Ctrl+Shift+Z)"
            : "Nothing to redo");
    }

    /// <summary>
    /// Undo for the open board. If the entry about to be undone came from outside the window, the
    /// user must confirm first; declining leaves history and board as they are.
    /// </summary>
    private async System.Threading.Tasks.Task UndoBoardAsync()
    {
        var projectRoot = _currentProjectRoot;
        if (string.IsNullOrWhiteSpace(projectRoot) || !_boardUndo.CanUndo(projectRoot))
        {
            return;
        }

        if (_boardUndo.TryPeekUndoOrigin(projectRoot, out var origin)
            && origin == BoardUndoOrigin.External
            && !await ConfirmExternalBoardHistoryAsync())
        {
            return;
        }

        // The undo store needs the present state to put on the redo side, so the displayed board
        // is used when available.
        var current = await ResolveCurrentBoardStateAsync(projectRoot);
        if (!_boardUndo.TryUndo(
                projectRoot,
                current,
                out var restored,
                out var backingFilesToRestore))
        {
            return;
        }

        await ApplyRestoredBoardStateAsync(projectRoot, restored, backingFilesToRestore);
    }

    /// <summary>
    /// Mirrors UndoBoardAsync, but with no confirmation step for external entries.
    /// </summary>
    private async System.Threading.Tasks.Task RedoBoardAsync()
    {
        var projectRoot = _currentProjectRoot;
        if (string.IsNullOrWhiteSpace(projectRoot) || !_boardUndo.CanRedo(projectRoot))
        {
            return;
        }

        var current = await ResolveCurrentBoardStateAsync(projectRoot);
        if (!_boardUndo.TryRedo(
                projectRoot,
                current,
                out var restored,
                out var backingFilesToRestore))
        {
            return;
        }

        await ApplyRestoredBoardStateAsync(projectRoot, restored, backingFilesToRestore);
    }

    private async System.Threading.Tasks.Task<bool> ConfirmExternalBoardHistoryAsync()
    {
        return await ConfirmDialog.ShowAsync(
            this,
            "Undo external board change?",
            "Undo will revert changes made outside this window (MCP or another Dodalu instance).",
            "Undo",
            "Cancel");
    }

    /// <summary>
    /// Prefers the dashboard's displayed state for the open project, because it can be ahead of the
    /// file during a live edit; otherwise reads from disk.
    /// </summary>
    private async System.Threading.Tasks.Task<DodaluState> ResolveCurrentBoardStateAsync(string projectRoot)
    {
        if (_dashboardContentHost.Content is DashboardView dashboard
            && dashboard.BoardState is { } displayedState
            && string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
        {
            return displayedState;
        }

        return await _projects.LoadStateAsync(projectRoot);
    }

    /// <summary>
    /// Writes an undo/redo result. The watcher is suppressed first, backing files are written back,
    /// then the state is saved, then the theme and board follow the restored state.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyRestoredBoardStateAsync(
        string projectRoot,
        DodaluState restored,
        IReadOnlyList<BackingFileSnapshot>? filesToRestore = null)
    {
        _projectStateWatcher.SuppressReloadsFor(LocalStateWriteSuppress);

        if (filesToRestore is { Count: > 0 })
        {
            BackingFileSnapshots.RestoreAll(projectRoot, filesToRestore);
        }

        await _projects.SaveStateAsync(projectRoot, restored);

        // Only the bubble part of the split state is used here; a blank ThemeMode leaves the
        // current theme in place.
        var (_, bubble) = DodaluBoardComposition.Split(restored);
        if (!string.IsNullOrWhiteSpace(bubble.ThemeMode))
        {
            ApplyAppTheme(bubble.ThemeMode);
        }

        await RefreshDashboardStateAsync(projectRoot, restored);
        UpdateUndoRedoButtons();
    }

    /// <summary>
    /// Deletes a card's backing document and captures its content. The snapshot is staged so the
    /// next undo record carries it and undo can recreate the file; if no snapshot is returned,
    /// nothing is staged.
    /// </summary>
    private void TryDeleteBackingDocument(string projectRoot, string backingDoc)
    {
        var snapshot = BackingFileSnapshots.DeleteAndCapture(projectRoot, backingDoc);
        if (snapshot is not null)
        {
            _boardUndo.StageBackingFileForNextRecord(projectRoot, snapshot);
        }
    }

    internal void TryDeleteBackingDocumentForUndo(string projectRoot, string backingDoc)
    {
        TryDeleteBackingDocument(projectRoot, backingDoc);
    }

    /// <summary>
    /// Reloads from disk after this window writes state and redraws the board, or only previews it
    /// while a card is being edited live.
    /// </summary>
    private async System.Threading.Tasks.Task CaptureBoardStateAfterLocalWriteAsync(string projectRoot)
    {
        if (!string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var state = await _projects.LoadStateAsync(projectRoot);
        if (_liveCardEditActive)
        {
            ApplyLiveEditBoardPreview(state);
            return;
        }

        await RefreshDashboardStateAsync(projectRoot, state);
    }

    /// <summary>
    /// Stores the state in the deferred field as well as previewing it, passing the card and stage
    /// being edited to the dashboard.
    /// </summary>
    private void ApplyLiveEditBoardPreview(DodaluState state)
    {
        _deferredBoardStateAfterLiveEdit = state;
        if (_dashboardContentHost.Content is DashboardView dashboard)
        {
            dashboard.ApplyLiveEditPreview(state, _liveEditCardId, _liveEditStageId);
        }
    }

    /// <summary>
    /// Updates the hosted dashboard in place when it shows this project. Otherwise
    /// ShowDashboardAsync builds the board view for this project. The work file is read only when
    /// effort tracking is on.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshDashboardStateAsync(string projectRoot, DodaluState state)
    {
        DodaluWorkFile? work = null;
        if (state.Features.UsesEffort)
        {
            work = await _workStore.LoadAsync(projectRoot);
        }

        if (_dashboardContentHost.Content is DashboardView dashboard
            && string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
        {
            dashboard.SetBoard(projectRoot, state, work ?? DodaluWorkFile.CreateEmpty());
            dashboard.IsBoardEditing = _isBoardEditing;
            UpdateProjectTitleDisplay();
            UpdateHeaderToolVisibility();
            UpdateUndoRedoButtons();
            RefreshStatusBoardStats(state);
        }
        else
        {
            await ShowDashboardAsync(projectRoot, state);
            UpdateUndoRedoButtons();
        }
    }

    /// <summary>
    /// Adds a work entry from a card bubble. The card's remaining effort seeds the dialog;
    /// cancelling the dialog leaves Saved null and nothing is written. Any failure, from the effort
    /// lookup to the save, is shown as a message.
    /// </summary>
    private async System.Threading.Tasks.Task AddWorkFromBubbleAsync(string projectRoot, CardRecord card, Control launcher)
    {
        if (!string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            var effortResult = await _mediator.Send(new GetCardEffortRequest(projectRoot, card.Id));
            var close = await AddWorkDialog.ShowAsync(this, launcher, effortResult.Snapshot.Remaining);
            if (close.Saved is not { } saved)
            {
                return;
            }

            await _mediator.Send(new AddWorkEntryRequest(
                projectRoot,
                card.Id,
                saved.Date,
                saved.Time,
                saved.Spent,
                saved.Remaining));

            // Only the work file is reloaded after adding work; the board state itself is not
            // redrawn.
            await RefreshWorkFacesAsync(projectRoot);
        }
        catch (Exception exception)
        {
            await ConfirmDialog.ShowMessageAsync(
                this,
                "Could not add work",
                exception.Message,
                placement: DialogPlacementMode.NearLauncher);
        }
    }

    /// <summary>
    /// Refreshes only the work data on the hosted dashboard, using its displayed state or the disk
    /// state to decide whether effort is tracked at all.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshWorkFacesAsync(string projectRoot)
    {
        if (!string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (_dashboardContentHost.Content is not DashboardView dashboard)
        {
            return;
        }

        var state = dashboard.BoardState ?? await _projects.LoadStateAsync(projectRoot);
        if (!state.Features.UsesEffort)
        {
            dashboard.SetWorkFile(DodaluWorkFile.CreateEmpty());
            return;
        }

        dashboard.SetWorkFile(await _workStore.LoadAsync(projectRoot));
    }

    /// <summary>
    /// Unhooks the dashboard view and closes the card document pane, including any floating window.
    /// </summary>
    private void ResetDashboard()
    {
        _dashboardContentHost.Content = null;
        CloseCardDocument();
    }

    private async System.Threading.Tasks.Task OpenCardDocumentAsync(string projectRoot, CardRecord card)
    {
        var result = await _cardDocumentPane.OpenCardCommandAsync(projectRoot, card);
        await ApplyCardDocumentCommandResultAsync(result);
    }

    private async System.Threading.Tasks.Task NavigateCardDocumentAsync(string href)
    {
        // With no board open there is nothing to resolve the link against, so the result is
        // NoChange.
        var result = string.IsNullOrWhiteSpace(_currentProjectRoot)
            ? CardDocumentCommandResult.NoChange()
            : await _cardDocumentPane.NavigateCommandAsync(_currentProjectRoot, href);
        await ApplyCardDocumentCommandResultAsync(result);
    }

    private async System.Threading.Tasks.Task NavigateCardDocumentBackAsync()
    {
        var result = await _cardDocumentPane.NavigateBackCommandAsync();
        await ApplyCardDocumentCommandResultAsync(result);
    }

    /// <summary>
    /// Shown with content displays the pane, Failed shows a message with fallback text, and
    /// NoChange only refreshes the back button.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyCardDocumentCommandResultAsync(CardDocumentCommandResult result)
    {
        switch (result.Outcome)
        {
            case CardDocumentCommandOutcome.Shown when result.Content is not null:
                await ShowCardDocumentAsync(result.Content);
                break;
            case CardDocumentCommandOutcome.Failed:
                await ConfirmDialog.ShowMessageAsync(
                    this,
                    result.FailureTitle ?? "Could not open card document",
                    result.FailureMessage ?? "Dodalu could not open this document.",
                    placement: DialogPlacementMode.NearLauncher);
                break;
            case CardDocumentCommandOutcome.NoChange:
                UpdateCardDocumentBackButton();
                break;
        }
    }

    /// <summary>
    /// Shows card content in the document panel. The current focus is remembered only when the
    /// panel was closed, so navigating between documents keeps the original return target.
    /// </summary>
    private async System.Threading.Tasks.Task ShowCardDocumentAsync(
        CardDocumentPaneContent content,
        bool persistShell = true)
    {
        // The panel is titled with WindowTitle while it opens and with DisplayTitle once shown; a
        // floating window keeps WindowTitle.
        _cardDocumentPanel.Title = content.WindowTitle;
        var wasClosed = !_cardDocumentPanel.IsOpen;
        if (wasClosed)
        {
            CapturePaneFocusReturn(_cardDocumentPanel);
        }

        await _cardDocumentPanel.ShowAsync(content.View);
        KeyboardFocusNavigation.ScheduleFocusInto(content.View);
        _cardDocumentPanel.Title = content.DisplayTitle;
        if (_cardDocumentPanel.FloatingWindow is { } floatingWindow)
        {
            floatingWindow.Title = content.WindowTitle;
        }

        UpdateCardDocumentBackButton();
        await SaveCardDocumentLayoutAsync();
        // Session restore passes false here so it does not write the session it is reading.
        if (persistShell)
        {
            await SaveShellSessionAsync();
        }
    }

    /// <summary>
    /// A disabled back button is also dimmed to 0.45 opacity.
    /// </summary>
    private void UpdateCardDocumentBackButton()
    {
        _cardDocumentBackButton.IsEnabled = _cardDocumentPane.CanNavigateBack;
        _cardDocumentBackButton.Opacity = _cardDocumentBackButton.IsEnabled ? 1.0 : 0.45;
    }

    /// <summary>
    /// Opens the current card document in an external editor and reports only a Failed outcome that
    /// names a document; other results show nothing.
    /// </summary>
    private async System.Threading.Tasks.Task OpenCurrentCardDocumentExternallyAsync()
    {
        var result = await _externalMarkdownEditor.OpenAsync(_cardDocumentPane.CurrentDocument);
        if (result.Outcome != ExternalMarkdownEditorCommandOutcome.Failed || result.Document is null)
        {
            return;
        }

        await ConfirmDialog.ShowMessageAsync(
            this,
            "Could not open card document",
            $"Dodalu could not open {result.Document.RelativePath}.{Environment.NewLine}{Environment.NewLine}{result.ErrorMessage}",
            placement: DialogPlacementMode.NearLauncher);
    }

    /// <summary>Default card-doc width: half the workspace, but never under 420.</summary>
    private double DefaultCardDocumentWidth()
    {
        // A workspace of 1000 gives 500 and one of 901 gives 450. A narrower, NaN or infinite
        // width falls back to 640.
        var workspace = _workspacePaneContainer.Bounds.Width;
        if (double.IsFinite(workspace) && workspace >= 900)
        {
            return Math.Max(420, Math.Floor(workspace / 2));
        }

        return 640;
    }

    private void CloseCardDocument()
    {
        CloseCardDocument(closeFloatingWindow: true);
    }

    /// <summary>
    /// Closes the panel, optionally with its floating window, then runs the shared cleanup.
    /// </summary>
    private void CloseCardDocument(bool closeFloatingWindow)
    {
        _cardDocumentPanel.Close(closeFloatingWindow);
        CompleteCardDocumentClose();
    }

    /// <summary>
    /// Clears the panel content and the pane's history and returns focus to the captured control.
    /// The layout and shell session are saved in the background except during shutdown.
    /// </summary>
    private void CompleteCardDocumentClose()
    {
        _cardDocumentPanel.PaneContent = null;
        _cardDocumentPane.Clear();
        UpdateCardDocumentBackButton();
        RestorePaneFocusReturn(_cardDocumentPanel);

        if (!_isShuttingDown)
        {
            _ = SaveCardDocumentLayoutAsync();
            _ = SaveShellSessionAsync();
        }
    }

    /// <summary>
    /// Starts from the panel's current layout and overlays values from the project's shell session,
    /// with a default width computed from the workspace.
    /// </summary>
    private async System.Threading.Tasks.Task RestoreCardDocumentLayoutAsync(string projectRoot)
    {
        var session = await _projects.LoadShellSessionAsync(projectRoot);
        var layout = _cardDocumentPanel.CaptureLayout();
        _paneLayouts.RestoreCardDocument(session, layout, DefaultCardDocumentWidth());
        _cardDocumentPanel.RestoreLayout(layout);
    }

    private async System.Threading.Tasks.Task SaveCardDocumentLayoutAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentProjectRoot))
        {
            return;
        }

        // The root is kept before any await, as leaving the board clears _currentProjectRoot.
        var projectRoot = _currentProjectRoot;
        try
        {
            var layout = _cardDocumentPanel.CaptureLayout();
            // The gate serialises the load-modify-save of the shell session, so overlapping calls
            // that take it cannot overwrite each other's changes. Any failure is logged with the
            // project root.
            await _shellSessionGate.WaitAsync();
            try
            {
                var session = await _projects.LoadShellSessionAsync(projectRoot);
                _paneLayouts.SaveCardDocument(session, layout);
                await _projects.SaveShellSessionAsync(projectRoot, session);
            }
            finally
            {
                _shellSessionGate.Release();
            }
        }
        catch (Exception ex)
        {
            await DodaluLog.ErrorAsync("Could not save card document layout", ex, new Dictionary<string, string>
            {
                ["projectRoot"] = projectRoot
            });
        }
    }

    /// <summary>
    /// Closes help when it is open, otherwise opens it; the help layout is restored before either
    /// path.
    /// </summary>
    private async System.Threading.Tasks.Task ToggleHelpAsync(string? page)
    {
        EnsureHelpLayoutRestored();
        if (_helpPanel.IsOpen)
        {
            CloseHelp(true);
            return;
        }

        await OpenHelpAsync(page);
    }

    /// <summary>
    /// A null page falls back to the page for the current screen.
    /// </summary>
    private async System.Threading.Tasks.Task OpenHelpAsync(string? page = null)
    {
        EnsureHelpLayoutRestored();
        var content = _helpPane.OpenPage(page ?? CurrentHelpContextPage());
        await ShowHelpAsync(content);
    }

    /// <summary>
    /// A link that resolves to no content leaves the help pane as it is.
    /// </summary>
    private async System.Threading.Tasks.Task NavigateHelpAsync(string? href)
    {
        var content = _helpPane.Navigate(href);
        if (content is null)
        {
            return;
        }

        await ShowHelpAsync(content);
    }

    /// <summary>
    /// With no earlier page, only the back button state is refreshed.
    /// </summary>
    private async System.Threading.Tasks.Task NavigateHelpBackAsync()
    {
        var content = _helpPane.NavigateBack();
        if (content is null)
        {
            UpdateHelpBackButton();
            return;
        }

        await ShowHelpAsync(content);
    }

    /// <summary>
    /// Shows a help page. Focus is captured only when the panel was closed; the floating window and
    /// toggle button are synced, and the layout is saved.
    /// </summary>
    private async System.Threading.Tasks.Task ShowHelpAsync(HelpPaneContent content)
    {
        _helpPanel.Title = content.Document.Title;
        var wasClosed = !_helpPanel.IsOpen;
        if (wasClosed)
        {
            CapturePaneFocusReturn(_helpPanel);
        }

        await _helpPanel.ShowAsync(content.View);
        KeyboardFocusNavigation.ScheduleFocusInto(content.View);
        if (_helpPanel.FloatingWindow is { } floatingWindow)
        {
            floatingWindow.Title = content.Document.Title;
        }

        UpdateHelpBackButton();
        UpdateHelpToggleAppearance();
        await SaveHelpLayoutAsync();
    }
}
