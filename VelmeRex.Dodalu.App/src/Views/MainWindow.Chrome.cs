/*
 * Builds and maintains the main window's header, status bar and welcome screen. It wires the
 * toolbar buttons to board actions, runs the debounced board text search, and keeps the visibility
 * and brushes of header tools in step with the open project and edit mode. It also saves window
 * and pane layout on close and builds the welcome screen with its board tiles and the new-board
 * wizard. Most handlers share _currentProjectRoot, _isBoardEditing and _boardSearchCts, and act on
 * the dashboard only after checking that _dashboardContentHost holds a DashboardView. Closing runs
 * through OnMainWindowClosing, which cancels the first close request, saves layout, and then calls
 * Close again.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalOculus.Avalonia;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class MainWindow
{
    /// <summary>
    /// Attaches the header handlers. The Update calls at the end bring tooltips, visibility, undo
    /// state and brushes in line with whatever state exists when this runs.
    /// </summary>
    private void ConfigureStaticShellControls()
    {
        ConfigureIconButton(_undoButton, UndoIconPath, "Undo (Ctrl+Z)", 18);
        _undoButton.Click += async (_, _) => await UndoBoardAsync();

        ConfigureIconButton(_redoButton, RedoIconPath, "Redo (Ctrl+Shift+Z)", 18);
        _redoButton.Click += async (_, _) => await RedoBoardAsync();

        ConfigureIconButton(_manageTagsButton, TagIconPath, "Filter board by tags", 18);
        _manageTagsButton.Click += (_, _) =>
        {
            // The tag filter belongs to the dashboard, so on the welcome screen this click does
            // nothing.
            if (_dashboardContentHost.Content is DashboardView dashboard)
                dashboard.ShowBoardTagFilter(_manageTagsButton);
        };

        ConfigureBoardSearchControls();

        ConfigureIconButton(_boardEditButton, GearIconPath, "Edit board", 18);
        _boardEditButton.IsCheckedChanged += async (_, _) =>
        {
            bool editing = _boardEditButton.IsChecked == true;
            // IsCheckedChanged also fires when UpdateBoardEditButtonAppearance sets IsChecked from
            // code. Comparing against _isBoardEditing stops that echo from running the enter or
            // leave steps a second time.
            if (editing == _isBoardEditing)
                return;

            _isBoardEditing = editing;
            UpdateBoardEditButtonAppearance();
            UpdateHeaderToolVisibility();
            if (!_isBoardEditing)
            {
                // When leaving edit mode, any pending project-title edit is committed before the
                // edit pane closes, so the typed title is not lost with the pane.
                _commitProjectTitleEdit?.Invoke();
                await CloseBoardEditPaneAsync();
            }

            UpdateProjectTitleDisplay(false);
            UpdateBoardSearchChrome();

            if (_dashboardContentHost.Content is DashboardView dashboard)
                dashboard.IsBoardEditing = _isBoardEditing;

            // The edit pane opens only after the dashboard has been switched into edit mode.
            if (_isBoardEditing)
                await OpenBoardEditPaneAsync();
        };

        ConfigureAgentsButton(_settingsButton, "Agents", 18);
        _settingsButton.Click += async (_, _) => await OpenBoardSettingsAsync();

        ConfigureIconButton(_helpButton, HelpIconPath, "Help for this board (F1)", 18);
        _helpButton.Click += async (_, _) => await ToggleHelpAsync("board.md");

        ConfigureIconButton(_projectBackButton, BackIconPath, "Back to projects (Ctrl+click opens Boards in a new window)", 18);
        // The Click event args carry no key modifiers. The modifiers are therefore recorded on the
        // tunnelling pointer press, which arrives before the button turns the press into a click.
        var backModifiers = KeyModifiers.None;
        _projectBackButton.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
        {
            backModifiers = args.KeyModifiers;
        }, RoutingStrategies.Tunnel);
        _projectBackButton.Click += async (_, _) =>
        {
            bool newWindow = backModifiers.HasFlag(KeyModifiers.Control) || backModifiers.HasFlag(KeyModifiers.Meta);
            // The value is reset on every click, so a later keyboard-triggered click cannot reuse
            // a Ctrl held during an earlier mouse press.
            backModifiers = KeyModifiers.None;
            if (newWindow)
            {
                if (!DodaluProcessLauncher.TryLaunchBoardsPage(out var launchError))
                    await ConfirmDialog.ShowMessageAsync(this, "Could not open new window", launchError ?? "Dodalu could not launch another instance.");
                return;
            }

            await ShowWelcomeAsync();
        };

        ConfigureIconButton(_cardDocumentBackButton, BackIconPath, "Back", 14);
        _cardDocumentBackButton.Click += async (_, _) => await NavigateCardDocumentBackAsync();
        _cardDocumentPanel.TitleToolTip = "Open card document in external editor";
        _cardDocumentPanel.TitleClicked += async (_, _) => await OpenCurrentCardDocumentExternallyAsync();

        ConfigureIconButton(_helpBackButton, BackIconPath, "Back", 14);
        _helpBackButton.Click += async (_, _) => await NavigateHelpBackAsync();
        UpdateHelpBackButton();

        ApplyShellThemeBrushes();
        UpdateBoardEditButtonAppearance();
        UpdateHeaderToolVisibility();
        UpdateUndoRedoButtons();
        UpdateBoardSearchChrome();
    }

    private void ConfigureBoardSearchControls()
    {
        ConfigureIconButton(_boardSearchButton, SearchIconPath, "Search", 18);
        ConfigureIconButton(_boardSearchClearButton, SearchClearIconPath, "Clear search", 14);
        _boardSearchClearButton.CornerRadius = new CornerRadius(14);

        // The timer fires one second after the last edit. The Tick handler stops the timer first,
        // so each burst of typing yields at most one debounced search.
        _boardSearchDebounce = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _boardSearchDebounce.Tick += (_, _) =>
        {
            _boardSearchDebounce.Stop();
            _ = ApplyBoardSearchAsync(fromDebounce: true);
        };

        _boardSearchBox.TextChanged += (_, _) =>
        {
            UpdateBoardSearchClearVisibility();
            _boardSearchDebounce?.Stop();
            // When the box is cleared while a search is active, the search is removed at once
            // instead of waiting out the debounce.
            if (string.IsNullOrWhiteSpace(_boardSearchBox.Text)
                && _dashboardContentHost.Content is DashboardView dashboard
                && dashboard.HasTextSearch)
            {
                _ = ApplyBoardSearchAsync(fromDebounce: false);
                return;
            }

            // TextChanged stops the timer before starting it, which restarts the interval.
            // Continuous typing therefore keeps pushing the search back.
            _boardSearchDebounce?.Start();
        };

        _boardSearchBox.KeyDown += (_, e) =>
        {
            // Enter bypasses the debounce and searches immediately; marking the event handled
            // keeps the key from being processed further.
            if (e.Key != Key.Enter)
                return;

            _boardSearchDebounce?.Stop();
            _ = ApplyBoardSearchAsync(fromDebounce: false);
            e.Handled = true;
        };

        _boardSearchButton.Click += (_, _) =>
        {
            _boardSearchDebounce?.Stop();
            _ = ApplyBoardSearchAsync(fromDebounce: false);
        };

        _boardSearchClearButton.Click += (_, _) => ClearBoardSearch();

        _boardSearchIncludeDocsSwitch.IsCheckedChanged += (_, _) =>
        {
            // Toggling document search reruns only when a search is already applied or the box
            // holds a query; otherwise the switch just changes what the next search will do.
            if ((_dashboardContentHost.Content is DashboardView dashboard && dashboard.HasTextSearch)
                || BoardTextSearch.HasQuery(_boardSearchBox.Text))
            {
                _boardSearchDebounce?.Stop();
                _ = ApplyBoardSearchAsync(fromDebounce: false);
            }
        };
    }

    private void ClearBoardSearch()
    {
        _boardSearchDebounce?.Stop();
        // Cancelling the token makes any document scan still running discard its result instead of
        // applying it after the clear.
        _boardSearchCts?.Cancel();
        if (!string.IsNullOrEmpty(_boardSearchBox.Text))
            _boardSearchBox.Text = "";

        if (_dashboardContentHost.Content is DashboardView dashboard)
            dashboard.ClearTextSearch();

        UpdateBoardSearchClearVisibility();
    }

    private async Task ApplyBoardSearchAsync(bool fromDebounce)
    {
        // Search is ignored when no dashboard is shown, no project is open, or the board is in
        // edit mode.
        if (_dashboardContentHost.Content is not DashboardView dashboard
            || string.IsNullOrWhiteSpace(_currentProjectRoot)
            || _isBoardEditing)
        {
            return;
        }

        // The project root, query and document flag are captured before any await, so later
        // changes to the fields cannot mix inputs from two searches.
        var projectRoot = _currentProjectRoot;
        var query = BoardTextSearch.NormalizeQuery(_boardSearchBox.Text);
        var includeDocs = _boardSearchIncludeDocsSwitch.IsChecked == true;

        if (!BoardTextSearch.HasQuery(query))
        {
            dashboard.ClearTextSearch();
            UpdateBoardSearchClearVisibility();
            return;
        }

        // Each call cancels the previous token and installs its own. After the await, only the
        // most recent call still holds an uncancelled token and can apply results.
        _boardSearchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _boardSearchCts = cts;

        HashSet<string>? docMatches = null;
        if (includeDocs)
        {
            try
            {
                docMatches = await FindCardsMatchingDocsAsync(projectRoot, query, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // The scan result is dropped if a newer search or clear cancelled it, or if the user
            // switched projects during the scan. Projects are compared case-insensitively.
            if (cts.IsCancellationRequested || !string.Equals(_currentProjectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
                return;
        }

        if (cts.IsCancellationRequested)
            return;

        // A debounced search is dropped if the box changed during the scan. For example, the timer
        // fires on "ab" and the scan runs; the user then types "abc". The "ab" result fails this
        // comparison, and the timer already restarted for "abc" will apply the newer query.
        if (fromDebounce && !string.Equals(query, BoardTextSearch.NormalizeQuery(_boardSearchBox.Text), StringComparison.Ordinal))
            return;

        dashboard.SetTextSearch(query, includeDocs, docMatches);
        UpdateBoardSearchClearVisibility();
    }

    /// <summary>
    /// Loads the board state and reads each card's versioned markdown backing document under the
    /// project root. It returns the ids of cards whose document matches, compared
    /// case-insensitively. Cards without such a document, files that do not exist and unreadable
    /// files are skipped.
    /// </summary>
    private async Task<HashSet<string>> FindCardsMatchingDocsAsync(string projectRoot, string query, CancellationToken cancellationToken)
    {
        var matches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var state = await _projects.LoadStateAsync(projectRoot);
        cancellationToken.ThrowIfCancellationRequested();

        foreach (var card in state.Cards)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!BackingDocumentConventions.IsVersionedMarkdownPath(card.BackingDoc))
                continue;

            var relative = BackingDocumentConventions.NormalizePath(card.BackingDoc);
            // The stored path uses forward slashes. They are converted to the platform separator,
            // and GetFullPath resolves any relative segments.
            var fullPath = Path.GetFullPath(Path.Combine(projectRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!File.Exists(fullPath))
                continue;

            string markdown;
            try
            {
                markdown = await File.ReadAllTextAsync(fullPath, cancellationToken);
            }
            catch
            {
                continue;
            }

            if (BoardTextSearch.MatchesDocument(markdown, query))
                matches.Add(card.Id);
        }

        return matches;
    }

    private void UpdateBoardSearchClearVisibility()
    {
        bool hasText = !string.IsNullOrWhiteSpace(_boardSearchBox.Text);
        bool searching = _dashboardContentHost.Content is DashboardView dashboard && dashboard.HasTextSearch;
        // The clear button stays visible while a search is still applied, even once the box holds
        // only whitespace, so that search can still be removed.
        _boardSearchClearButton.IsVisible = hasText || searching;
    }

    private void UpdateBoardSearchChrome()
    {
        // Search is hidden on the welcome screen (no project root) and while the board is being
        // edited.
        _boardSearchHost.IsVisible = !string.IsNullOrWhiteSpace(_currentProjectRoot) && !_isBoardEditing;
        UpdateBoardSearchClearVisibility();
        ApplyBoardSearchTheme();
    }

    private void ApplyBoardSearchTheme()
    {
        // Brushes are re-read on every call so a theme switch restyles the search box. The two
        // search buttons are configured again, and the clear button's radius, transparent
        // background and zero border are then set over that configuration.
        var dark = IsDark;
        _boardSearchBox.Background = new SolidColorBrush(Color.Parse(dark ? "#2a3340" : "#ffffff"));
        _boardSearchBox.Foreground = IconForegroundBrush();
        _boardSearchBox.BorderBrush = DividerBrush();
        _boardSearchIncludeDocsLabel.Foreground = MutedBrush();
        ConfigureIconButton(_boardSearchButton, SearchIconPath, "Search", 18);
        ConfigureIconButton(_boardSearchClearButton, SearchClearIconPath, "Clear search", 14);
        _boardSearchClearButton.CornerRadius = new CornerRadius(14);
        _boardSearchClearButton.Background = Brushes.Transparent;
        _boardSearchClearButton.BorderThickness = new Thickness(0);
    }

    private void UpdateBoardEditButtonAppearance()
    {
        // The comparison avoids raising IsCheckedChanged when nothing changed. When it does raise
        // it, the handler's own equality check returns early.
        if (_boardEditButton.IsChecked != _isBoardEditing)
            _boardEditButton.IsChecked = _isBoardEditing;

        ToolTip.SetTip(_boardEditButton, _isBoardEditing ? "Done editing board" : "Edit board");
    }

    private void UpdateManageTagsButtonVisibility()
    {
        UpdateHeaderToolVisibility();
    }

    private void UpdateHeaderToolVisibility()
    {
        // The result is not awaited. Tag-button visibility depends on loading board state
        // asynchronously, so it settles some time after this returns.
        _ = RefreshHeaderFeatureButtonsAsync();
    }

    private async Task RefreshHeaderFeatureButtonsAsync()
    {
        // The tag button is shown only with a project open, outside edit mode, and when the
        // board's features enable tag filters. Search chrome is refreshed on both paths.
        if (string.IsNullOrWhiteSpace(_currentProjectRoot) || _isBoardEditing)
        {
            _manageTagsButton.IsVisible = false;
        }
        else
        {
            var state = await _projects.LoadStateAsync(_currentProjectRoot);
            _manageTagsButton.IsVisible = state.Features.ShowsTagFilters;
        }

        UpdateBoardSearchChrome();
    }

    private void RestoreMainWindowPlacement()
    {
        MetalOculusWindowPlacement.LoadPlacement(
            this,
            _appOptions.Current.MainWindowPlacement,
            DefaultWindowWidth,
            DefaultWindowHeight);
    }

    private async Task SaveMainWindowPlacementAsync()
    {
        var settings = _appOptions.Current;
        // If SavePlacement returns null, the previously stored placement is kept instead of being
        // overwritten.
        settings.MainWindowPlacement = MetalOculusWindowPlacement.SavePlacement(this) ?? settings.MainWindowPlacement;
        await _appOptions.SaveAsync(settings);
    }

    private async void OnMainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // This flag is set just before the second Close call, so that call passes straight
        // through.
        if (_allowCloseAfterMainWindowPlacementSave)
            return;

        // The first close request is always cancelled so layout can be saved asynchronously. A
        // close attempted during the save is cancelled again and returns without starting a second
        // save.
        e.Cancel = true;
        if (_savingMainWindowPlacementForClose)
            return;

        _savingMainWindowPlacementForClose = true;
        _isShuttingDown = true;
        await SaveShutdownLayoutAsync();
        // When this returns true, the window stays open. The saving flag remains set, so later
        // close requests are cancelled without saving again.
        if (await PrepareExitAndMaybeApplyDeferredUpdateAsync())
            return;
        _allowCloseAfterMainWindowPlacementSave = true;
        Close();
    }

    private async Task SaveShutdownLayoutAsync()
    {
        // Window placement is saved before pane layouts. Each step logs and swallows its own
        // error, so a placement failure does not prevent the pane save.
        await SaveMainWindowPlacementForShutdownAsync();
        await SavePaneLayoutsForShutdownWithLoggingAsync();
    }

    private async Task SaveMainWindowPlacementForShutdownAsync()
    {
        try
        {
            await SaveMainWindowPlacementAsync();
        }
        catch (Exception error)
        {
            await DodaluLog.ErrorAsync("Could not save main window placement", error);
        }
    }

    private async Task SavePaneLayoutsForShutdownWithLoggingAsync()
    {
        try
        {
            await SavePaneLayoutsForShutdownAsync();
        }
        catch (Exception error)
        {
            await DodaluLog.ErrorAsync("Could not save pane layout for shutdown", error);
        }
    }

    private async Task SavePaneLayoutsForShutdownAsync()
    {
        // Each panel captures its current layout before it is saved. _paneLayoutsSavedForShutdown
        // is set only after both saves complete without throwing.
        _cardDocumentPanel.CaptureLayout();
        await SaveCardDocumentLayoutAsync();
        _helpPanel.CaptureLayout();
        await SaveHelpLayoutAsync();
        _paneLayoutsSavedForShutdown = true;
    }

    private void ApplyShellThemeBrushes()
    {
        _projectHeader.Background = SurfaceBrush();
        _projectHeader.BorderBrush = DividerBrush();
        ApplyProjectRootLinkChrome();
        _statusBar.Background = SurfaceBrush();
        _statusBar.BorderBrush = DividerBrush();
        _statusBoardStatsText.Foreground = MutedBrush();
        _statusZoomLabel.Foreground = MutedBrush();
        _statusLicenseRegistered.Foreground = MutedBrush();
        RefreshStatusLicense();

        // _agentsIcon can be null, so it is only recoloured when it exists.
        if (_agentsIcon is not null)
            _agentsIcon.Background = IconForegroundBrush();

        _cardDocumentPanel.SetPaneBrushes(AppBackgroundBrush(), SurfaceBrush(), DividerBrush());
        _cardDocumentPanel.FloatingBackground = AppBackgroundBrush();

        _boardEditDock.Background = SurfaceBrush();
        _boardEditDock.BorderBrush = DividerBrush();
        _boardEditDockHeader.Background = SurfaceBrush();
        _boardEditDockHeader.BorderBrush = DividerBrush();

        _agentsDock.Background = SurfaceBrush();
        _agentsDock.BorderBrush = DividerBrush();
        _agentsDockHeader.Background = SurfaceBrush();
        _agentsDockHeader.BorderBrush = DividerBrush();

        _helpPanel.SetPaneBrushes(AppBackgroundBrush(), SurfaceBrush(), DividerBrush());
        _helpPanel.FloatingBackground = AppBackgroundBrush();
        ApplyBoardSearchTheme();
    }

    /// <summary>
    /// Tears down the open project in sequence and then rebuilds the welcome view from scratch. The
    /// edit pane closes before _currentProjectRoot is cleared. Handlers that change the board list
    /// or its sorting call this method again, so every such change produces a fresh view.
    /// </summary>
    private async Task ShowWelcomeAsync()
    {
        _catalogHeartbeatTimer.Stop();
        await UnregisterCatalogAsync();
        _projectStateWatcher.ClearProject();
        await CloseBoardEditPaneAsync();
        ResetDashboard();
        _currentProjectRoot = null;
        await CloseAgentsPaneAsync();
        _cardDocumentPane.ProjectRoot = null;
        _cardDocumentPane.TryBuildPasteMarkdownAsync = null;
        _cardDocumentPane.TryBuildDropMarkdownAsync = null;
        // The field is set directly. UpdateBoardEditButtonAppearance below then syncs the toggle,
        // and the resulting IsCheckedChanged returns early on its equality check.
        _isBoardEditing = false;
        // With the root already null, any search that fires later returns early in
        // ApplyBoardSearchAsync.
        ClearBoardSearch();
        _boardUndo.ClearAll();
        UpdateUndoRedoButtons();
        UpdateManageTagsButtonVisibility();
        _projectDisplayName = "";
        ClearProjectTitleEditTracking();
        UpdateBoardEditButtonAppearance();
        UpdateProjectTitleDisplay(false);
        ApplyAppTheme(_appOptions.Current.ThemeMode);
        _dashboardShell.IsVisible = false;
        _welcomeHost.IsVisible = true;
        RefreshWindowTitle();
        RefreshStatusBoardStats(null);
        RefreshLicenseCornerNag();

        var settings = _appOptions.Current;
        var knownFolders = await _projectOpenCommands.LoadKnownBoardsAsync();
        var tiles = await BuildBoardTilesAsync(knownFolders, settings);
        var welcome = new WelcomeView();
        welcome.NewBoardRequested += async (_, launcher) => await RunNewBoardWizardAsync(launcher);
        welcome.OpenBoardRequested += async (_, folder) => await OpenRecentProjectAsync(folder, false);
        welcome.OpenFolderRequested += async (_, _) => await PickFolderAsync();
        welcome.RemoveBoardRequested += async (_, folder) =>
        {
            await _projectOpenCommands.RemoveKnownBoardAsync(folder);
            await ShowWelcomeAsync();
        };
        welcome.LaunchBoardRequested += (_, folder) => LaunchBoardInNewInstance(folder);
        welcome.AboutRequested += (_, _) => OpenAppSettingsPane();
        welcome.AgentsRequested += (_, launcher) => OpenMachineAgents(launcher);
        welcome.HelpRequested += async (_, _) => await ToggleHelpAsync("boards.md");
        welcome.BoardSortPrefsChanged += async (_, args) =>
        {
            // A locked arrangement with at least one entry is stored as the board order before the
            // sort preferences are saved.
            if (args.LockArrangement is { Count: > 0 } arrangement)
                await _appOptions.ReorderKnownBoardsAsync(arrangement);

            await _appOptions.SetBoardSortPrefsAsync(args.AutoSort, args.SortBy, args.Descending);
            await ShowWelcomeAsync();
        };
        welcome.BoardsReordered += async (_, order) =>
        {
            // A manual reorder switches auto-sort off and selects the as-arranged order, keeping
            // the descending flag, so the new order is not immediately re-sorted.
            await _appOptions.ReorderKnownBoardsAsync(order);
            var current = _appOptions.Current;
            if (current.BoardAutoSort)
                await _appOptions.SetBoardSortPrefsAsync(false, BoardSortBy.AsArranged, current.BoardSortDescending);
            await ShowWelcomeAsync();
        };
        welcome.SetBoardSortPrefs(settings.BoardAutoSort, BoardSortModes.FromSettings(settings.BoardAutoSort, settings.BoardSortBy), settings.BoardSortDescending);
        welcome.SetBoards(tiles);
        welcome.LicensePayRequested += async (_, _) => await OpenLicenseCheckoutAsync();
        await AttachMcpSetupPanelAsync(welcome);
        _welcomeHost.Content = welcome;
        welcome.FocusDefaultTarget();
        UpdateHelpToggleAppearance();
        RefreshLicenseCornerNag();
    }

    /// <summary>
    /// Builds one tile per existing folder; folders that no longer exist are skipped. A failure
    /// while loading keeps whatever was read before it. For example, if a folder named Sprint has
    /// an unreadable project file, it still gets a tile titled "Sprint" with no state or wallpaper.
    /// </summary>
    private async Task<IReadOnlyList<BoardTileModel>> BuildBoardTilesAsync(IReadOnlyList<string> folders, AppSettings settings)
    {
        var tiles = new List<BoardTileModel>();
        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder))
                continue;

            DodaluState? state = null;
            Bitmap? wallpaper = null;
            string? background = null;
            var title = new DirectoryInfo(folder).Name;
            DateTimeOffset? activity = null;
            DateTimeOffset? created = null;

            try
            {
                var project = await _projects.LoadProjectAsync(folder);
                if (!string.IsNullOrWhiteSpace(project.DisplayName))
                    title = project.DisplayName;

                created = project.CreatedUtc;

                state = await _projects.LoadStateAsync(folder);
                background = state.Appearance.BackgroundColor;

                var wallpaperPath = _wallpapers.ResolveWallpaperAbsolutePath(folder, state.Appearance.WallpaperFile);
                // The built-in default is checked first. When it matches, the embedded bitmap is
                // used whatever path was resolved.
                if (BoardWallpaperService.IsBuiltInDefault(state.Appearance.WallpaperFile))
                {
                    wallpaper = BoardWallpaperService.LoadBuiltInDefaultBitmap();
                }
                else if (wallpaperPath is not null)
                {
                    wallpaper = new Bitmap(wallpaperPath);
                }

                var boardPath = _boardStore.GetContentPath(folder);
                // Last activity is the write time of the board content file, taken only when that
                // file exists.
                if (File.Exists(boardPath))
                    activity = File.GetLastWriteTimeUtc(boardPath);
            }
            catch
            {
            }

            DateTimeOffset? lastAccess = null;
            // Last access is found by a case-insensitive scan, and the first matching entry wins.
            foreach (var entry in settings.BoardLastAccessUtc)
            {
                if (string.Equals(entry.Key, folder, StringComparison.OrdinalIgnoreCase))
                {
                    lastAccess = entry.Value;
                    break;
                }
            }

            tiles.Add(new BoardTileModel
            {
                Path = folder,
                Title = title,
                LastActivityUtc = activity,
                CreatedUtc = created,
                LastAccessUtc = lastAccess,
                State = state,
                Wallpaper = wallpaper,
                BackgroundColor = background
            });
            state = null;
            wallpaper = null;
            background = null;
        }

        // The final tile order comes from BoardCatalogOrdering using the stored sort settings.
        return BoardCatalogOrdering.Apply(tiles, settings);
    }

    private async Task CreateLocalBoardAsync(Control launcher)
    {
        // Opens the same wizard with the Quick destination preselected.
        await RunNewBoardWizardAsync(launcher, NewBoardWizardDestination.Quick);
    }

    private async Task RunNewBoardWizardAsync(
        Control launcher,
        NewBoardWizardDestination? initialDestination = null)
    {
        var result = await NewBoardWizardDialog.ShowAsync(this, launcher, initialDestination);
        // A null result means the wizard was dismissed. An existing board opens normally; a newly
        // created board opens in edit mode.
        if (result is null)
            return;

        if (result.Outcome == NewBoardWizardOutcome.OpenExisting && !string.IsNullOrWhiteSpace(result.ExistingRoot))
        {
            await OpenProjectAsync(result.ExistingRoot!, false);
            return;
        }

        if (result.Outcome == NewBoardWizardOutcome.Create && result.IsTrelloImport && result.TrelloImport is not null)
        {
            Exception? createError = null;
            // The try also covers OpenProjectAsync, so an error while opening the newly imported
            // board is reported under the same heading.
            try
            {
                var root = await _projects.CreateBoardFromTrelloImportAsync(result.TrelloImport);
                await OpenProjectAsync(root, openInBoardEditMode: true);
            }
            catch (Exception error)
            {
                createError = error;
            }

            if (createError is not null)
            {
                await ConfirmDialog.ShowMessageAsync(
                    this,
                    "Could not import Trello board",
                    createError.Message);
            }

            return;
        }

        // Any other outcome, or a create request with no structure template, returns without doing
        // anything.
        if (result.Outcome != NewBoardWizardOutcome.Create || string.IsNullOrWhiteSpace(result.StructureTemplateId))
            return;

        Exception? error2 = null;
        try
        {
            var templateStore = new BoardTemplateStore();
            // The structure comes from the first item of the structure template's tuple. A look
            // template adds its second item as the look and passes its directory as the asset root
            // only when its third item reports HasLook; otherwise the asset root stays null.
            var (structure, _, _) = await templateStore.LoadAsync(result.StructureTemplateId!);
            DodaluLook? look = null;
            string? lookAssetRoot = null;
            if (!string.IsNullOrWhiteSpace(result.LookTemplateId))
            {
                var selectedLook = await templateStore.LoadAsync(result.LookTemplateId!);
                look = selectedLook.Item2;
                lookAssetRoot = selectedLook.Item3.HasLook ? templateStore.GetTemplateDirectory(result.LookTemplateId!) : null;
            }

            var root = await _projects.CreateBoardFromTemplatesAsync(
                result.DisplayName,
                result.DestinationRoot,
                structure,
                look,
                lookAssetRoot,
                result.Overrides,
                _appOptions.Current.ThemeMode);
            // As with the import path, an error while opening the created board is reported as
            // "Could not create board".
            await OpenProjectAsync(root, openInBoardEditMode: true);
        }
        catch (Exception err)
        {
            error2 = err;
        }

        if (error2 is not null)
        {
            await ConfirmDialog.ShowMessageAsync(
                this,
                "Could not create board",
                error2.Message);
        }
    }
}
