/*
 * Handles the main window's board columns (stages), its settings and agents panes, and the
 * creation of new cards and buckets. Most stage changes load the project state, build a new list
 * of cloned stages with the change applied, pass the whole list to
 * `_dashboardController.ReplaceStagesAsync`, and hand the result to
 * `ApplyDashboardCardCommandResultAsync`. The live column editor sets the live-edit fields and
 * suppresses state-watcher reloads while its dialog is open, saving every patch as it arrives.
 * Afterwards it clears those fields, shortens the suppression and refreshes the board. Saves of
 * collapsed-column state are serialized through `_shellSessionGate`.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.App.Services.Licensing;
using VelmeRex.Dodalu.App.Services.Updates;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Appends a stage after the current highest index, saves it, reloads the state to find it
    /// again, and opens the live editor on it.
    /// </summary>
    private async Task AddColumnAsync(string projectRoot, Control launcher)
    {
        var state = await _projects!.LoadStateAsync(projectRoot);
        // For stages at indexes 10, 20 and 30, the new stage gets 40. With no stages,
        // `DefaultIfEmpty(0)` gives 0, so the new stage gets 10.
        var maxIndex = state.Stages.Select(stage => stage.Index).DefaultIfEmpty(0).Max();
        // The id is checked case-insensitively against existing ids so that the new stage cannot
        // match an existing one.
        var stageId = CreateUniqueStageId("New stage", state);
        // Clones are built so that edits touch only the list handed to `ReplaceStagesAsync`.
        var stages = state.Stages.OrderBy(stage => stage.Index).Select(CloneStage).ToList();
        stages.Add(new StageDefinition
        {
            Id = stageId,
            Title = "New stage",
            Index = maxIndex + 10,
            BackgroundColor = BoardColorPalette.ForTheme(IsDark)[0],
            Width = 1
        });
        var suppressedProjectRoot = projectRoot;
        var columnResult = await _dashboardController!.ReplaceStagesAsync(projectRoot, stages).ConfigureAwait(true);
        await ApplyDashboardCardCommandResultAsync(suppressedProjectRoot, columnResult).ConfigureAwait(true);

        // Reloading confirms that the stage was stored; if the replace was not applied, nothing is
        // found and the editor is not opened.
        var loadedState = await _projects.LoadStateAsync(projectRoot);
        var created = loadedState.Stages.FirstOrDefault(stage => string.Equals(stage.Id, stageId, StringComparison.OrdinalIgnoreCase));
        if (created is null) return;
        var host = launcher;
        // The launcher prepared by the dashboard view is preferred; the caller's control is used
        // when there is no dashboard view or it returns null.
        if (_dashboardContentHost.Content is DashboardView dashboardView)
            host = await dashboardView.PrepareColumnEditLauncherAsync(created.Id) ?? launcher;
        await OpenLiveColumnEditorAsync(projectRoot, created, host);
    }

    private async Task UpdateColumnAsync(string projectRoot, StageDefinition stage, Control launcher)
    {
        await OpenLiveColumnEditorAsync(projectRoot, stage, launcher);
    }

    /// <summary>
    /// Opens the column dialog in live mode: each patch is saved immediately, colour changes are
    /// previewed, and a delete choice removes the stage after the dialog closes.
    /// </summary>
    private async Task OpenLiveColumnEditorAsync(string projectRoot, StageDefinition stage, Control launcher)
    {
        var freshState = await _projects!.LoadStateAsync(projectRoot);
        // The stored version of the stage is preferred, so the dialog starts from saved values;
        // the passed-in stage is the fallback when the id is not found.
        var working = freshState.Stages.FirstOrDefault(candidate =>
                          string.Equals(candidate.Id, stage.Id, StringComparison.OrdinalIgnoreCase))
                      ?? stage;
        // These fields mark a live edit of this stage with no card. The deferred state is cleared
        // so that only state stored there during this session is applied in the finally block.
        _liveCardEditActive = true;
        _liveEditCardId = null;
        _liveEditStageId = working.Id;
        _deferredBoardStateAfterLiveEdit = null;
        var liveEditSuppressedRoot = projectRoot;
        // The one-hour window covers the whole dialog session; the finally block replaces it with
        // a short window.
        _projectStateWatcher!.SuppressReloadsFor(TimeSpan.FromHours(1));
        var deleted = false;
        try
        {
            // The returned flag is treated as a delete request.
            deleted = await ColumnEditDialog.ShowLiveAsync(this, working.Title, working.BackgroundColor, working.Width, launcher,
                async patch =>
                {
                    var persistSuppressedRoot = liveEditSuppressedRoot;
                    // Suppression is renewed before each write, so the editor's own saves do not
                    // trigger a watcher reload.
                    _projectStateWatcher!.SuppressReloadsFor(TimeSpan.FromHours(1));
                    // State is reloaded for every patch, so changes made to other stages since the
                    // dialog opened are kept. Only the matching stage's title, colour and width
                    // are overwritten.
                    var currentState = await _projects.LoadStateAsync(projectRoot);
                    var stages = currentState.Stages.OrderBy(item => item.Index)
                        .Select(item =>
                        {
                            var clone = CloneStage(item);
                            if (string.Equals(clone.Id, working.Id, StringComparison.OrdinalIgnoreCase))
                            {
                                clone.Title = patch.Title;
                                clone.BackgroundColor = patch.BackgroundColor;
                                clone.Width = patch.Width;
                            }

                            return clone;
                        }).ToList();
                    var columnUpdateResult = await _dashboardController!.ReplaceStagesAsync(projectRoot, stages).ConfigureAwait(true);
                    await ApplyDashboardCardCommandResultAsync(persistSuppressedRoot, columnUpdateResult).ConfigureAwait(true);
                },
                hex => (_dashboardContentHost.Content as DashboardView)?.PreviewStageBackground(working.Id, hex),
                true);
        }
        finally
        {
            _liveCardEditActive = false;
            _liveEditCardId = null;
            _liveEditStageId = null;
            // The hour-long suppression is replaced by one that ends `LocalStateWriteSuppress`
            // from now.
            _projectStateWatcher!.SuppressReloadsUntil(DateTimeOffset.UtcNow.Add(LocalStateWriteSuppress));
            var deferred = _deferredBoardStateAfterLiveEdit;
            _deferredBoardStateAfterLiveEdit = null;
            // The board is refreshed only if the window still shows this project. A deferred state
            // is preferred; otherwise the state is loaded fresh.
            if (deferred is not null && string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
            {
                await RefreshDashboardStateAsync(projectRoot, deferred).ConfigureAwait(true);
            }
            else if (string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
            {
                var finalState = await _projects.LoadStateAsync(projectRoot);
                await RefreshDashboardStateAsync(projectRoot, finalState).ConfigureAwait(true);
            }
        }

        // Removal runs after the finally block, so the live-edit flags are already cleared when
        // `RemoveColumnAsync` shows its own dialogs.
        if (deleted)
        {
            await RemoveColumnAsync(projectRoot, working.Id).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Sets only the title. If no stage has the id, the unchanged list is still passed to
    /// `ReplaceStagesAsync`.
    /// </summary>
    private async Task UpdateColumnTitleAsync(string projectRoot, string stageId, string title)
    {
        var state = await _projects!.LoadStateAsync(projectRoot);
        var stages = state.Stages.OrderBy(item => item.Index)
            .Select(item =>
            {
                var clone = CloneStage(item);
                if (string.Equals(clone.Id, stageId, StringComparison.OrdinalIgnoreCase))
                    clone.Title = title;
                return clone;
            }).ToList();
        var suppressedProjectRoot = projectRoot;
        var columnResult = await _dashboardController!.ReplaceStagesAsync(projectRoot, stages).ConfigureAwait(true);
        await ApplyDashboardCardCommandResultAsync(suppressedProjectRoot, columnResult).ConfigureAwait(true);
    }

    private async Task UpdateColumnWidthAsync(string projectRoot, string stageId, int width)
    {
        var state = await _projects!.LoadStateAsync(projectRoot);
        // The width is normalized by the board rules before it is stored, so raw input is never
        // saved.
        var normalized = DodaluBoardRules.NormalizeStageWidth(width);
        var stages = state.Stages.OrderBy(item => item.Index)
            .Select(item =>
            {
                var clone = CloneStage(item);
                if (string.Equals(clone.Id, stageId, StringComparison.OrdinalIgnoreCase))
                    clone.Width = normalized;
                return clone;
            }).ToList();
        var suppressedProjectRoot = projectRoot;
        var columnResult = await _dashboardController!.ReplaceStagesAsync(projectRoot, stages).ConfigureAwait(true);
        await ApplyDashboardCardCommandResultAsync(suppressedProjectRoot, columnResult).ConfigureAwait(true);
    }

    /// <summary>
    /// Removes a stage after its cards have been moved, deleted or archived as the user chooses,
    /// then renumbers the remaining stages.
    /// </summary>
    private async Task RemoveColumnAsync(string projectRoot, string stageId)
    {
        var state = await _projects!.LoadStateAsync(projectRoot);
        // The last remaining stage cannot be removed; the user gets a message and nothing changes.
        if (state.Stages.Count <= 1)
        {
            await ConfirmDialog.ShowMessageAsync(this, "Cannot remove stage", "At least one stage is required.", "OK");
            return;
        }

        var removedStage = state.Stages.FirstOrDefault(item => string.Equals(item.Id, stageId, StringComparison.OrdinalIgnoreCase));
        if (removedStage is null) return;

        // Only cards that `DodaluBoardRules.IsTopLevelInStage` accepts for this stage are handled
        // here.
        var stageCards = state.Cards.Where(card => DodaluBoardRules.IsTopLevelInStage(card, stageId)).ToList();

        if (stageCards.Count > 0)
        {
            var remainingStages = state.Stages.Where(item => !string.Equals(item.Id, stageId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.Index).ToList();
            // The dialog offers the other stages in index order and is told whether card archiving
            // is in use. A null result means cancel.
            var decision = await RemoveColumnDialog.ShowAsync(
                this,
                removedStage.Title,
                remainingStages,
                state.Features.UsesCardArchive,
                CurrentDialogPlacement);
            if (decision is null) return;

            if (decision.Disposition == RemoveColumnDisposition.MoveCards)
            {
                // A move with no target stage aborts the whole removal before any card is moved.
                if (string.IsNullOrWhiteSpace(decision.TargetStageId)) return;
                foreach (var card in stageCards)
                {
                    // Cards are moved one request at a time, in list order.
                    await _mediator!.Send(new MoveCardStageRequest(projectRoot, card.Id, decision.TargetStageId)).ConfigureAwait(true);
                }
            }
            else if (decision.Disposition == RemoveColumnDisposition.DeleteCards)
            {
                await _mediator!.Send(new DeleteCardsRequest(projectRoot, stageCards.Select(card => card.Id).ToList())).ConfigureAwait(true);
            }
            else
            {
                // Any disposition other than move or delete archives the cards.
                await _mediator!.Send(new ArchiveCardsRequest(projectRoot, stageCards.Select(card => card.Id).ToList())).ConfigureAwait(true);
            }

            // State is reloaded so the stage list written next reflects the card changes just
            // made.
            state = await _projects.LoadStateAsync(projectRoot);
        }

        // The remaining stages are renumbered 10, 20, 30 and so on. Removing the middle of three
        // stages at 10, 20 and 30 leaves 10 and 20.
        var stages = state.Stages.Where(item => !string.Equals(item.Id, stageId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Index).Select((item, index) =>
            {
                var clone = CloneStage(item);
                clone.Index = (index + 1) * 10;
                return clone;
            }).ToList();

        var suppressedProjectRoot = projectRoot;
        var columnRemovalResult = await _dashboardController!.ReplaceStagesAsync(projectRoot, stages).ConfigureAwait(true);
        await ApplyDashboardCardCommandResultAsync(suppressedProjectRoot, columnRemovalResult).ConfigureAwait(true);
    }

    /// <summary>
    /// Unlike the other stage edits, the caller's list is passed through as it is, without cloning
    /// or renumbering.
    /// </summary>
    private async Task ReorderColumnsAsync(string projectRoot, IReadOnlyList<VelmeRex.Dodalu.Core.Models.StageDefinition> stages)
    {
        var suppressedProjectRoot = projectRoot;
        var columnReorderResult = await _dashboardController!.ReplaceStagesAsync(projectRoot, stages).ConfigureAwait(true);
        await ApplyDashboardCardCommandResultAsync(suppressedProjectRoot, columnReorderResult).ConfigureAwait(true);
    }

    /// <summary>
    /// The gate serializes the load, change and save of the shell session, so two concurrent saves
    /// cannot overwrite each other's field.
    /// </summary>
    private async Task SaveCollapsedStagesAsync(string projectRoot, IReadOnlyList<string> stageIds)
    {
        await _shellSessionGate.WaitAsync().ConfigureAwait(true);
        try
        {
            var session = await _projects!.LoadShellSessionAsync(projectRoot).ConfigureAwait(true);
            session.CollapsedStageIds = stageIds.ToList();
            await _projects.SaveShellSessionAsync(projectRoot, session).ConfigureAwait(true);
        }
        finally
        {
            _shellSessionGate.Release();
        }
    }

    /// <summary>
    /// Uses the same gate as the collapsed-stage save because both rewrite the same session object.
    /// </summary>
    private async Task SaveArchivedColumnCollapsedAsync(string projectRoot, bool collapsed)
    {
        await _shellSessionGate.WaitAsync().ConfigureAwait(true);
        try
        {
            var session = await _projects!.LoadShellSessionAsync(projectRoot).ConfigureAwait(true);
            session.ArchivedColumnCollapsed = collapsed;
            await _projects.SaveShellSessionAsync(projectRoot, session).ConfigureAwait(true);
        }
        finally
        {
            _shellSessionGate.Release();
        }
    }

    /// <summary>
    /// Swaps the stage with the one `delta` places away, then renumbers every stage. With four
    /// stages, moving position 3 by +1 gives target 4, which equals the count, so nothing happens.
    /// </summary>
    private async Task MoveColumnAsync(string projectRoot, string stageId, int delta)
    {
        var state = await _projects!.LoadStateAsync(projectRoot);
        var stages = state.Stages.OrderBy(stage => stage.Index).Select(CloneStage).ToList();
        var index = stages.FindIndex(stage => string.Equals(stage.Id, stageId, StringComparison.OrdinalIgnoreCase));
        var target = index + delta;
        if (index < 0 || target < 0 || target >= stages.Count) return;
        (stages[index], stages[target]) = (stages[target], stages[index]);
        // Renumbering in steps of 10 keeps indexes unique after the swap.
        for (var i = 0; i < stages.Count; i++) stages[i].Index = (i + 1) * 10;
        var suppressedProjectRoot = projectRoot;
        var columnMoveResult = await _dashboardController!.ReplaceStagesAsync(projectRoot, stages).ConfigureAwait(true);
        await ApplyDashboardCardCommandResultAsync(suppressedProjectRoot, columnMoveResult).ConfigureAwait(true);
    }

    /// <summary>
    /// Callers change `Index`, `Title`, `Width` or `BackgroundColor` on the copy rather than on the
    /// loaded stage.
    /// </summary>
    private static StageDefinition CloneStage(StageDefinition stage) => new()
    {
        Id = stage.Id,
        Title = stage.Title,
        Index = stage.Index,
        BackgroundColor = stage.BackgroundColor,
        Width = stage.Width
    };

    /// <summary>
    /// Returns the normalized base id if it is free; otherwise it tries suffixes -2 through -9999.
    /// If the base and its -2 form are both taken, the -3 form is returned.
    /// </summary>
    private static string CreateUniqueStageId(string baseId, DodaluState state)
    {
        var normalized = DodaluBoardRules.NormalizeStageId(baseId, baseId);
        if (!state.Stages.Any(stage => string.Equals(stage.Id, normalized, StringComparison.OrdinalIgnoreCase)))
            return normalized;
        for (var suffix = 2; suffix < 10000; suffix++)
        {
            var candidate = $"{normalized}-{suffix}";
            if (!state.Stages.Any(stage => string.Equals(stage.Id, candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }

        // The "N" format gives 32 hex characters, so the joined string is always longer than 32
        // and the slice keeps its first 32 characters.
        return $"{normalized}-{Guid.NewGuid():N}"[..32];
    }

    /// <summary>
    /// Works as a toggle. An open agents pane is closed and nothing more happens; otherwise any
    /// agents popup and the board edit pane are closed before the agents flyout is docked.
    /// </summary>
    private async Task OpenBoardSettingsAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentProjectRoot)) return;

        if (_agentsDock.IsVisible)
        {
            await CloseAgentsPaneAsync().ConfigureAwait(true);
            return;
        }

        if (_agentsPopup is not null && _agentsPopup.IsOpen)
        {
            _agentsPopup.Close();
            _agentsPopup = null;
        }

        if (_boardEditDock.IsVisible)
        {
            await CloseBoardEditPaneAsync().ConfigureAwait(true);
            // Board-edit mode is turned off in the window, the button and the dashboard view
            // together, so they stay in step.
            _isBoardEditing = false;
            UpdateBoardEditButtonAppearance();
            if (_dashboardContentHost.Content is DashboardView dashboardView)
                dashboardView.IsBoardEditing = false;
        }

        var projectRoot = _currentProjectRoot;
        var flyout = new AgentsFlyout(projectRoot, _projects!, _mcpRegistration!, _agentGuidance!);
        flyout.AttachDismiss(() => CloseAgentsPaneAsync());
        _agentsFlyout = flyout;
        _agentsHost.Content = flyout;
        _agentsDock.IsVisible = true;
        KeyboardFocusNavigation.ScheduleFocusInto(flyout);
        await Task.CompletedTask.ConfigureAwait(true);
    }

    /// <summary>
    /// Clears the agents pane, then refreshes the board with freshly loaded state when a project is
    /// open.
    /// </summary>
    private async Task CloseAgentsPaneAsync()
    {
        var projectRoot = _currentProjectRoot;
        _agentsFlyout = null;
        _agentsHost.Content = null;
        _agentsDock.IsVisible = false;
        if (string.IsNullOrWhiteSpace(projectRoot)) return;

        var root = projectRoot!;
        var state = await _projects!.LoadStateAsync(projectRoot);
        await RefreshDashboardStateAsync(root, state).ConfigureAwait(true);
    }

    /// <summary>
    /// Works as a toggle for the settings pane in the welcome view. It closes any machine-agents
    /// popup first, then hosts an `AboutFlyout` in app-settings mode.
    /// </summary>
    private void OpenAppSettingsPane()
    {
        if (_welcomeHost.Content is not WelcomeView welcomeView) return;

        if (welcomeView.IsSettingsOpen)
        {
            CloseAppSettingsPane();
            return;
        }

        if (_machineAgentsPopup is not null && _machineAgentsPopup.IsOpen)
        {
            _machineAgentsPopup.Close();
            _machineAgentsPopup = null;
        }

        var flyout = new AboutFlyout(
            _appOptions,
            _licenses!,
            _updates!,
            _mcpRegistration!,
            async () => await PromptForUpdateIfAvailableAsync(interactiveIfNone: true).ConfigureAwait(true),
            async mode =>
            {
                await _appOptions.SetThemeModeAsync(mode).ConfigureAwait(true);
                ApplyAppTheme(mode);
            },
            mode: AboutFlyoutMode.AppSettings,
            isPaneHosted: true);
        _appSettingsFlyout = flyout;
        welcomeView.ShowSettingsContent(flyout);
        KeyboardFocusNavigation.ScheduleFocusInto(flyout);
    }

    private void CloseAppSettingsPane()
    {
        _appSettingsFlyout = null;
        if (_welcomeHost.Content is WelcomeView welcomeView)
            welcomeView.HideSettingsContent();
    }

    /// <summary>
    /// Closes the settings pane, then toggles the machine-agents popup near the launcher. When the
    /// popup is closed here, its field is cleared by the `Closed` handler.
    /// </summary>
    private void OpenMachineAgents(Control launcher)
    {
        if (_welcomeHost.Content is WelcomeView welcomeView && welcomeView.IsSettingsOpen)
            CloseAppSettingsPane();

        if (_machineAgentsPopup is not null && _machineAgentsPopup.IsOpen)
        {
            _machineAgentsPopup.Close();
            return;
        }

        var content = new AboutFlyout(
            _appOptions,
            _licenses!,
            _updates!,
            _mcpRegistration!,
            mode: AboutFlyoutMode.MachineAgents);
        var popup = LightDismissPopupHelper.ShowNear(this, launcher, content, minWidth: 400, minHeight: 200);
        _machineAgentsPopup = popup;
        popup.Closed += (_, _) =>
        {
            // The field is cleared only if it still refers to this popup, so an older popup
            // closing cannot clear a newer one.
            if (ReferenceEquals(_machineAgentsPopup, popup))
                _machineAgentsPopup = null;
        };
    }

    /// <summary>
    /// Creates a card with a default title, applies the result, and opens the live card editor only
    /// when the command was applied and returned a card.
    /// </summary>
    private async Task CreateCardAsync(string projectRoot, DodaluState state, string stageId, Control launcher)
    {
        var created = await _dashboardController!.CreateCardAsync(
            projectRoot,
            stageId,
            "New card",
            "").ConfigureAwait(true);
        await ApplyDashboardCardCommandResultAsync(projectRoot, created).ConfigureAwait(true);

        if (created.Outcome != DashboardCardCommandOutcome.Applied || created.Card is null)
            return;

        var host = _dashboardContentHost.Content is DashboardView dashboardView
            ? await dashboardView.PrepareCardEditLauncherAsync(created.Card.Id).ConfigureAwait(true)
            : null;
        await OpenLiveCardEditorAsync(projectRoot, created.Card, host, createdInThisSession: true).ConfigureAwait(true);
    }

    private async Task CreateBucketAsync(string projectRoot, string stageId, Control launcher)
    {
        var created = await _dashboardController!.CreateBucketAsync(
            projectRoot,
            stageId,
            "New bucket").ConfigureAwait(true);
        await ApplyDashboardCardCommandResultAsync(projectRoot, created).ConfigureAwait(true);

        if (created.Outcome != DashboardCardCommandOutcome.Applied || created.Card is null)
            return;

        var host = _dashboardContentHost.Content is DashboardView dashboardView
            ? await dashboardView.PrepareCardEditLauncherAsync(created.Card.Id).ConfigureAwait(true)
            : null;
        // Unlike card creation, bucket creation falls back to the caller's launcher.
        host ??= launcher;
        await OpenLiveBucketEditorAsync(projectRoot, created.Card, host).ConfigureAwait(true);
    }

    private async Task PutCardsInBucketAsync(string projectRoot, IReadOnlyList<string> cardIds, Control launcher)
    {
        var created = await _dashboardController!.PutCardsInBucketAsync(
            projectRoot,
            cardIds,
            "New bucket").ConfigureAwait(true);
        await ApplyDashboardCardCommandResultAsync(projectRoot, created).ConfigureAwait(true);

        // The selection is cleared whatever the outcome, before the result is checked.
        if (_dashboardContentHost.Content is DashboardView dashboardView)
            dashboardView.ClearCardSelection();

        if (created.Outcome != DashboardCardCommandOutcome.Applied || created.Card is null)
            return;

        var host = _dashboardContentHost.Content is DashboardView view
            ? await view.PrepareCardEditLauncherAsync(created.Card.Id).ConfigureAwait(true)
            : null;
        host ??= launcher;
        await OpenLiveBucketEditorAsync(projectRoot, created.Card, host).ConfigureAwait(true);
    }
}
