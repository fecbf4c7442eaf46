/*
 * Opens a project's dashboard in the main window and manages the header around it: the project
 * title, in-place title editing, the project path link, the board edit pane and the app theme.
 * ShowDashboardAsync builds the dashboard, hands it callbacks bound to one project root and
 * subscribes to its events. It then swaps the welcome host for the dashboard shell and restores
 * the saved shell session. Title editing shares two fields, _projectTitleEditBox and
 * _commitProjectTitleEdit, which UpdateProjectTitleDisplay, the pointer handler and
 * ClearProjectTitleEditTracking all read or reset. Opening the board edit pane remembers the
 * focused element, and closing it flushes the flyout, restores that focus and completes
 * _boardEditClosedTcs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class MainWindow : Window {
    private async Task ShowDashboardAsync(string projectRoot, DodaluState state) {
        // Clearing the tracking first makes any pending Commit from an earlier project's edit box
        // fail its identity check, so it cannot save that name into this project.
        ClearProjectTitleEditTracking();
        var presentation = ProjectDashboardController.CreatePresentation(
            (await _projectOptions.GetAsync(projectRoot)).DisplayName);
        _projectDisplayName = presentation.ProjectName;
        UpdateProjectTitleDisplay(force: true);
        SetProjectRootLink(projectRoot);
        _settingsButton.Tag = projectRoot;
        // Every action lambda captures this call's projectRoot, so the dashboard's commands act on
        // the project it was built for, not on whatever _currentProjectRoot holds later.
        var dashboard = _dashboardController.CreateDashboard(
            projectRoot,
            state,
            new DashboardActions(
                card => OpenCardDocumentAsync(projectRoot, card),
                (card, launcher) => EditCardAsync(projectRoot, card, launcher),
                card => RemoveCardAsync(projectRoot, card, skipConfirm: false),
                card => DeleteArchivedCardAsync(projectRoot, card),
                launcher => DeleteAllArchivedCardsAsync(projectRoot, launcher),
                (stageTitle, cardIds, launcher) =>
                    DeleteVisibleCardsAsync(projectRoot, stageTitle, cardIds, launcher),
                (stageId, launcher) => CreateCardAsync(projectRoot, state, stageId, launcher),
                (stageId, launcher) => CreateBucketAsync(projectRoot, stageId, launcher),
                (cardIds, launcher)
                    => PutCardsInBucketAsync(projectRoot, cardIds, launcher),
                (bucketId, launcher) => CreateCardInBucketAsync(projectRoot, bucketId, launcher),
                (cardIds, bucketId, beforeCardId)
                    => MoveCardsIntoBucketAsync(projectRoot, cardIds, bucketId, beforeCardId),
                (card, targetStage, beforeCardId, insertAtPosition) =>
                    MoveCardStageAsync(projectRoot, card, targetStage, beforeCardId, insertAtPosition),
                (cardIds, targetStage, beforeCardId, insertAtPosition) =>
                    MoveVisibleCardsAsync(projectRoot, cardIds, targetStage, beforeCardId, insertAtPosition),
                (IReadOnlyList<string> cardIds, string? addTagId, string? removeTagId) =>
                    AdjustSelectedCardTagsAsync(projectRoot, cardIds, addTagId, removeTagId),
                (Avalonia.Controls.Control launcher) => AddColumnAsync(projectRoot, launcher),
                (stage, launcher) => UpdateColumnAsync(projectRoot, stage, launcher),
                (stageId, title) => UpdateColumnTitleAsync(projectRoot, stageId, title),
                (stageId, width) => UpdateColumnWidthAsync(projectRoot, stageId, width),
                stages => ReorderColumnsAsync(projectRoot, stages),
                (stageId => MoveColumnAsync(projectRoot, stageId, -1)),
                (stageId => MoveColumnAsync(projectRoot, stageId, 1)),
                stageIds => SaveCollapsedStagesAsync(projectRoot, stageIds),
                collapsed => SaveArchivedColumnCollapsedAsync(projectRoot, collapsed),
                (card, launcher) => AddWorkFromBubbleAsync(projectRoot, card, launcher)));
        var shellSession = await _projects.LoadShellSessionAsync(projectRoot);
        dashboard.SetCollapsedStages(shellSession.CollapsedStageIds);
        // A session with no stored value for the archived column shows it collapsed.
        dashboard.ArchivedColumnCollapsed = shellSession.ArchivedColumnCollapsed ?? true;
        dashboard.IsBoardEditing = _isBoardEditing;
        // The work file is read only when the board uses effort; otherwise the dashboard gets an
        // empty work file.
        var workFile = state.Features.UsesEffort
            ? await _workStore.LoadAsync(projectRoot, CancellationToken.None)
            : DodaluWorkFile.CreateEmpty();
        dashboard.SetBoard(projectRoot, state, workFile);
        dashboard.LicensePayRequested += async (_, _) => await OpenLicenseCheckoutAsync();
        dashboard.ManageTagsRequested += async (_, launcher) => await OpenManageTagsAsync(launcher);
        dashboard.BoardTagFilterChanged += (_, _) => UpdateProjectTitleDisplay(force: true);
        // Selection changes save the shell session without awaiting it, so the event handler does
        // not block.
        dashboard.CardSelectionChanged += (_, _) => _ = SaveShellSessionAsync();
        dashboard.CardFilesDropped += async (_, request) =>
            await AttachFilesToCardAsync(projectRoot, request.CardId, request.AbsolutePaths);
        dashboard.CardClipboardCutRequested += async (_, request) =>
            await CutCardsToClipboardAsync(projectRoot, request.CardIds);
        dashboard.CardClipboardCopyRequested += async (_, request) =>
            await CopyCardsToClipboardAsync(projectRoot, request.CardIds);
        dashboard.CardClipboardPasteRequested += async (_, request) =>
            await PasteCardsFromClipboardAsync(
                projectRoot,
                new CardClipboardPasteTarget { Parent = request.Parent, BeforeCardId = request.BeforeCardId },
                request.Launcher);
        // A copy-to request with a blank target stage is dropped. A missing destination project
        // means copying within this project.
        dashboard.CardClipboardCopyToRequested += async (_, request) =>
        {
            if (string.IsNullOrWhiteSpace(request.TargetStageId)) {
                return;
            }
            await CopyCardsToDestinationAsync(
                projectRoot,
                request.CardIds,
                request.DestinationProjectRoot ?? projectRoot,
                request.TargetStageId,
                request.Launcher);
        };
        dashboard.OtherBoardsCopyToSubmenuOpening += async (_, args) =>
            await PopulateOtherBoardsCopyToMenuAsync(projectRoot, args);
        // A drop already carries its payload, so it goes straight to ApplyClipboardPasteAsync
        // instead of reading the clipboard as the paste handler does.
        dashboard.CardClipboardDropRequested += async (_, request) =>
            await ApplyClipboardPasteAsync(
                projectRoot,
                request.Payload,
                new CardClipboardPasteTarget { Parent = request.Parent, BeforeCardId = request.BeforeCardId },
                null,
                request.Launcher);
        // The dashboard has to be the host's content before the title is redrawn below.
        // BuildProjectTitleContent takes its filter chips from that content, and the redraw at the
        // top of this method still saw the previous content.
        _dashboardContentHost.Content = dashboard;
        RefreshLicenseCornerNag();
        CloseAppSettingsPane();
        _welcomeHost.IsVisible = false;
        _dashboardShell.IsVisible = true;
        RefreshWindowTitle();
        dashboard.FocusDefaultTarget();
        UpdateProjectTitleDisplay(force: true);
        UpdateHeaderToolVisibility();
        // The session is restored only after the dashboard is visible and focused.
        await RestoreShellSessionAsync(projectRoot, state, dashboard, shellSession);
        RefreshStatusBoardStats(state);
        EnsureOtherBoardsMenuCacheAsync(projectRoot);
        // If the window is in board editing mode, the edit pane is reopened for the new project.
        if (_isBoardEditing) {
            await OpenBoardEditPaneAsync();
        }
    }

    /// <summary>
    /// Boards stored under app data get no path link: the link is hidden and its content and
    /// tooltip are cleared. Other boards show the formatted path, underlined and trimmed with an
    /// ellipsis, and the full root as a tooltip.
    /// </summary>
    private void SetProjectRootLink(string projectRoot) {
        if (ProjectPathDisplay.IsAppDataBoard(projectRoot)) {
            _projectRootText.IsVisible = false;
            _projectRootText.Content = null;
            ToolTip.SetTip(_projectRootText, null);
            return;
        }
        _projectRootText.IsVisible = true;
        _projectRootText.Content = new TextBlock {
            Text = ProjectPathDisplay.Format(projectRoot),
            FontSize = 12,
            TextDecorations = TextDecorations.Underline,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        ToolTip.SetTip(_projectRootText, projectRoot);
        ApplyProjectRootLinkChrome();
    }

    private void ApplyProjectRootLinkChrome() {
        // One colour is used for the Dark variant and the other for every other variant. It is set
        // on both the host and its inner TextBlock so that both carry the link colour.
        var linkBrush = new SolidColorBrush(Color.Parse(
            ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? "#7eb6ff" : "#1a5fb4"));
        _projectRootText.Foreground = linkBrush;
        if (_projectRootText.Content is TextBlock textBlock) {
            textBlock.Foreground = linkBrush;
        }
    }

    private void UpdateProjectTitleDisplay(bool force = false) {
        // While an edit box is open, unforced refreshes return early so they do not replace the
        // editor mid-edit. Every internal caller here passes force: true.
        if (!force && _projectTitleEditBox is not null) {
            return;
        }
        var title = string.IsNullOrWhiteSpace(_projectDisplayName) ? "(Untitled project)" : _projectDisplayName;
        Control titleControl;
        // In board editing mode the title is a borderless button with an I-beam cursor that opens
        // the editor when clicked. FocusAdorner is off, so focus is shown by the yellow border
        // added in GotFocus and removed in LostFocus.
        if (_isBoardEditing) {
            var titleButton = new Button {
                Content = title,
                FontSize = 25,
                FontWeight = FontWeight.Bold,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Ibeam),
                FocusAdorner = null
            };
            ToolTip.SetTip(titleButton, "Edit project title");
            titleButton.Click += (_, _) => BeginProjectTitleEdit();
            titleButton.GotFocus += (_, _) => {
                titleButton.BorderBrush = DodaluBrand.AccentYellowBrush;
                titleButton.BorderThickness = new Thickness(2);
            };
            titleButton.LostFocus += (_, _) => {
                titleButton.BorderBrush = Brushes.Transparent;
                titleButton.BorderThickness = new Thickness(0);
            };
            titleControl = titleButton;
        } else {
            titleControl = new TextBlock {
                Text = title,
                FontSize = 25,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        _projectNameHost.Content = BuildProjectTitleContent(titleControl);
    }

    private Control BuildProjectTitleContent(Control titleControl) {
        // Chips come only from a DashboardView. With no dashboard, or no chips returned, the title
        // control stands alone.
        var chips = (_dashboardContentHost.Content as DashboardView)?.CreateBoardFilterChips();
        if (chips is null) {
            return titleControl;
        }
        // The title gets an auto-sized column 0 and the chips fill the rest in column 1.
        var grid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(titleControl);
        grid.Children.Add(chips.WithGridColumn(1));
        return grid;
    }

    private void BeginProjectTitleEdit() {
        // Titles are editable only in board editing mode and with a project open.
        if (string.IsNullOrWhiteSpace(_currentProjectRoot) || !_isBoardEditing) {
            return;
        }
        // An edit already in progress is committed before a new box replaces it.
        _commitProjectTitleEdit?.Invoke();

        var box = new TextBox {
            Text = _projectDisplayName,
            FontSize = 25,
            FontWeight = FontWeight.Bold,
            MinHeight = 36,
            MinWidth = 220
        };
        // Commit and the Escape path both set this flag, so each box finishes at most once.
        var committed = false;

        void Commit() {
            // The identity check turns a late LostFocus into a no-op once tracking was cleared or
            // a newer box took over.
            if (committed || !ReferenceEquals(_projectTitleEditBox, box)) {
                return;
            }
            committed = true;
            box.LostFocus -= OnLostFocus;
            box.KeyDown -= OnKeyDown;
            _projectTitleEditBox = null;
            _commitProjectTitleEdit = null;
            // The normalized name is shown at once, while saving runs in the background and logs
            // its own failures.
            var normalized = DodaluProject.NormalizeDisplayName(box.Text);
            _projectDisplayName = normalized;
            _ = PersistProjectDisplayNameAsync(normalized);
            UpdateProjectTitleDisplay(force: true);
        }

        void OnLostFocus(object? sender, FocusChangedEventArgs _) => Commit();
        void OnKeyDown(object? sender, KeyEventArgs keyArgs) {
            if (keyArgs.Key == Key.Enter) {
                Commit();
                keyArgs.Handled = true;
            } else if (keyArgs.Key == Key.Escape) {
                // Escape runs the same cleanup as Commit but skips the save. The forced redraw
                // shows the unchanged _projectDisplayName.
                committed = true;
                box.LostFocus -= OnLostFocus;
                box.KeyDown -= OnKeyDown;
                _projectTitleEditBox = null;
                _commitProjectTitleEdit = null;
                UpdateProjectTitleDisplay(force: true);
                keyArgs.Handled = true;
            }
        }

        box.LostFocus += OnLostFocus;
        box.KeyDown += OnKeyDown;
        _projectTitleEditBox = box;
        _commitProjectTitleEdit = Commit;

        _projectNameHost.Content = BuildProjectTitleContent(box);
        // Focusing is posted at Input priority, so it runs after the box has been placed in the
        // host rather than during this call.
        Dispatcher.UIThread.Post(() => box.FocusAndSelectAll(), DispatcherPriority.Input);
    }

    /// <summary>
    /// A press anywhere outside the editor and the title host commits the edit, much like losing
    /// focus does.
    /// </summary>
    private void OnProjectTitleEditPointerPressed(object? sender, PointerPressedEventArgs e) {
        if (_commitProjectTitleEdit is null || _projectTitleEditBox is null) {
            return;
        }
        if (IsInsideProjectTitleEdit(e.Source as Visual)) {
            return;
        }
        _commitProjectTitleEdit();
    }

    /// <summary>
    /// Walks up the visual parents from the pressed element. Because _projectNameHost counts as
    /// inside, clicks on the filter chips next to the editor do not commit it.
    /// </summary>
    private bool IsInsideProjectTitleEdit(Visual? source) {
        while (source is not null) {
            if (ReferenceEquals(source, _projectTitleEditBox) || ReferenceEquals(source, _projectNameHost)) {
                return true;
            }
            source = source.GetVisualParent();
        }
        return false;
    }

    private void ClearProjectTitleEditTracking() {
        _projectTitleEditBox = null;
        _commitProjectTitleEdit = null;
    }

    /// <summary>
    /// Reads _currentProjectRoot at call time. An unchanged name (ordinal compare) skips the save.
    /// A changed name is saved and the catalog re-registered. Errors are logged, not rethrown,
    /// because callers do not await this.
    /// </summary>
    private async Task PersistProjectDisplayNameAsync(string displayName) {
        if (string.IsNullOrWhiteSpace(_currentProjectRoot)) {
            return;
        }
        try {
            var current = await _projectOptions.GetAsync(_currentProjectRoot);
            if (string.Equals(current.DisplayName, displayName, StringComparison.Ordinal)) {
                return;
            }
            current.DisplayName = displayName;
            await _projectOptions.SaveAsync(_currentProjectRoot, current);
            await RegisterCatalogAsync(_currentProjectRoot);
        } catch (Exception ex) {
            await DodaluLog.ErrorAsync(
                "Could not save project display name",
                ex,
                new Dictionary<string, string?> { ["projectRoot"] = _currentProjectRoot });
        }
    }

    private DialogPlacementMode CurrentDialogPlacement => _appOptions.Current.DialogPlacement;

    private async Task OpenBoardEditPaneAsync() {
        if (string.IsNullOrWhiteSpace(_currentProjectRoot)) {
            return;
        }
        // The agents pane is closed before the board edit pane opens.
        if (_agentsDock.IsVisible) {
            await CloseAgentsPaneAsync();
        }
        // If the pane is already open with a flyout, nothing is rebuilt.
        if (_boardEditDock.IsVisible && _boardEditFlyout is not null) {
            return;
        }
        var projectRoot = _currentProjectRoot!;
        var state = await _projects.LoadStateAsync(projectRoot);
        var themeMode = await _projects.GetThemeModeAsync(projectRoot);
        var useShared = await _projects.GetUseSharedLookAsync(projectRoot);
        var flyout = new BoardEditFlyout(
            projectRoot,
            state.ProjectId,
            _mediator,
            _wallpapers,
            _wallpaperHistory,
            state.Appearance,
            state.Features.Clone(),
            themeMode,
            async (appearance, wallpaperOverride) => {
                // The preview applies only while the shown dashboard still belongs to the project
                // this flyout was opened for, compared case-insensitively.
                if (_dashboardContentHost.Content is DashboardView dashboard
                    && string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase)) {
                    dashboard.PreviewAppearance(appearance, wallpaperOverride);
                }
                await Task.CompletedTask;
            },
            async mode => await SaveProjectThemeModeAsync(projectRoot, mode),
            desired => TrySetBoardFeaturesAsync(projectRoot, desired),
            state.SpecDocumentsDirectory,
            state.SummaryDisplayLength,
            async () => await RefreshBoardAfterFeaturesChangeAsync(projectRoot),
            useShared,
            async use => await _projects.SetUseSharedLookAsync(projectRoot, use),
            showSharedLook: !ProjectPathDisplay.IsAppDataBoard(projectRoot),
            moveToFolderAsync: async () => await MoveQuickBoardToFolderAsync(projectRoot),
            showMoveToFolder: ProjectPathDisplay.IsAppDataBoard(projectRoot),
            effortSuffix: state.EffortSuffix,
            saveAsTemplateAsync: async launcher => await SaveBoardAsTemplateAsync(projectRoot, launcher),
            loadLookPresetAsync: async launcher => await LoadLookPresetAsync(projectRoot, launcher),
            tags: state.Tags,
            tagUsageById: state.Cards
                .SelectMany(card => card.Tags ?? new List<string>())
                .Where(tagId => !string.IsNullOrWhiteSpace(tagId))
                .GroupBy(tagId => tagId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase),
            persistTagsAsync: async catalog => {
                var root = projectRoot;
                await ApplyDashboardCardCommandResultAsync(
                    root,
                    await _dashboardController.ReplaceTagsAsync(projectRoot, catalog));
            });
        // ??= keeps the first saved focus target, so reopening does not overwrite it with an
        // element inside the pane.
        _boardEditFocusReturn ??= FocusManager?.GetFocusedElement();
        _boardEditFlyout = flyout;
        _boardEditHost.Content = flyout;
        _boardEditDock.IsVisible = true;
        KeyboardFocusNavigation.ScheduleFocusInto(flyout);
        await Task.CompletedTask;
    }

    private async Task CloseBoardEditPaneAsync() {
        if (_boardEditFlyout is not null) {
            // The flyout is flushed before it is detached, so its pending edits run while it still
            // exists.
            await _boardEditFlyout.FlushAsync();
        }
        _boardEditFlyout = null;
        _boardEditHost.Content = null;
        _boardEditDock.IsVisible = false;
        RestoreBoardEditFocusReturn();
        // Completing and clearing the source lets any code awaiting the pane's closure continue,
        // and a later open starts without a finished source.
        _boardEditClosedTcs?.TrySetResult();
        _boardEditClosedTcs = null;
    }

    private void RestoreBoardEditFocusReturn() {
        var focusReturn = _boardEditFocusReturn;
        _boardEditFocusReturn = null;
        // Focus returns only to an input element that is still attached to the visual tree and
        // effectively visible. Otherwise focus is left as it is.
        if (focusReturn is InputElement input
            && focusReturn is Visual visual
            && visual.IsAttachedToVisualTree()
            && visual.IsEffectivelyVisible) {
            input.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        }
    }

    private async Task SaveProjectThemeModeAsync(string projectRoot, string themeMode) {
        // The theme is applied right away and written to the project only when it differs
        // (case-insensitive) from the stored mode.
        var normalized = ProjectThemeModes.Normalize(themeMode);
        ApplyAppTheme(normalized);
        if (string.Equals(await _projects.GetThemeModeAsync(projectRoot), normalized, StringComparison.OrdinalIgnoreCase)) {
            return;
        }
        await _projects.SetThemeModeAsync(projectRoot, normalized);
    }

    private static void ApplyAppTheme(string themeMode) {
        if (Application.Current is null) {
            return;
        }
        // After normalizing, "light" and "dark" pick their variants and any other value picks
        // Default. Without a running Application nothing is changed.
        Application.Current.RequestedThemeVariant = ProjectThemeModes.Normalize(themeMode) switch {
            "light" => Avalonia.Styling.ThemeVariant.Light,
            "dark" => Avalonia.Styling.ThemeVariant.Dark,
            _ => Avalonia.Styling.ThemeVariant.Default
        };
    }
}
