/*
 * Runs the application's main window: the constructor stores injected services, looks up named
 * controls from the loaded markup, puts tunnelling key, pointer-wheel and drag handlers on the
 * window itself, and builds controllers whose navigation, reload and undo events call back into
 * the window. Startup work waits for the Opened event, which loads options before theme and zoom
 * read them and opens a project or the welcome view last. The update flow either applies an update
 * and restarts, or downloads it and defers it until the exit path finds this is the last instance.
 * Attachment and spec-paste helpers ask the state watcher to hold off reloads before writing into
 * the project, and ask for confirmation only when the copy exceeds the board's size threshold.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using AvaloniaEdit;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.Dodalu.Mcp;
using VelmeRex.MetalChain;
using VelmeRex.MetalOculus.Avalonia;
using VelmeRex.Dodalu.App.Services.Licensing;
using VelmeRex.Dodalu.App.Services.Shell;
using VelmeRex.Dodalu.App.Services.Updates;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Wires all shell state before the window is shown; any work that needs loaded options or the
    /// platform window is deferred to the Opened handler further down.
    /// </summary>
    public MainWindow(
        AppOptionsService appOptions,
        DodaluProjectService projects,
        ProjectOptionsService projectOptions,
        ProjectShellSessionService shellSessions,
        ProjectPaneLayoutService paneLayouts,
        CardDocumentService cardDocuments,
        CardAttachmentService cardAttachments,
        HelpDocumentService helpDocuments,
        BoardWallpaperService wallpapers,
        WallpaperHistoryService wallpaperHistory,
        DodaluProjectCatalog projectCatalog,
        McpRegistrationService mcpRegistration,
        AgentGuidanceService agentGuidance,
        ILicenseService licenses,
        IAppUpdateService updates,
        AppInstanceCoordinator instances,
        IMediator mediator,
        DodaluBoardStore boardStore,
        DodaluWorkStore workStore,
        BoardUndoService boardUndo)
    {
        _cardClipboard = new CardClipboardUiService(null);
        // The "N" format gives 32 hex digits with no hyphens, so each window gets its own compact
        // id.
        _instanceId = Guid.NewGuid().ToString("N");
        _paneFocusReturn = new Dictionary<MetalOculusPane, IInputElement>();
        _uiZoomTransform = new ScaleTransform { ScaleX = 1d, ScaleY = 1d };
        _uiZoom = 1d;
        _projectDisplayName = "";
        // Initial and maximum count of one, so at most one caller holds the shell-session gate at
        // a time.
        _shellSessionGate = new SemaphoreSlim(1, 1);

        _appOptions = appOptions;
        _projects = projects;
        _projectOptions = projectOptions;
        _shellSessions = shellSessions;
        _paneLayouts = paneLayouts;
        _cardDocuments = cardDocuments;
        _cardAttachments = cardAttachments;
        _cardSpecPaste = new CardSpecPasteService(cardAttachments);
        _helpDocuments = helpDocuments;
        _wallpapers = wallpapers;
        _wallpaperHistory = wallpaperHistory;
        _projectCatalog = projectCatalog;
        _mcpRegistration = mcpRegistration;
        _agentGuidance = agentGuidance;
        _licenses = licenses;
        _updates = updates;
        _instances = instances;
        _mediator = mediator;
        _boardStore = boardStore;
        _workStore = workStore;
        _boardUndo = boardUndo;

        // Must run before the FindControl lookups below, because the named controls exist only
        // once the markup has been loaded.
        InitializeComponent();

        _welcomeHost = this.FindControl<ContentControl>("WelcomeHost");
        _licenseNagHost = this.FindControl<ContentControl>("LicenseNagHost");
        _dashboardShell = this.FindControl<DockPanel>("DashboardShell");
        _projectHeader = this.FindControl<Border>("ProjectHeader");
        _projectBackButton = this.FindControl<Button>("ProjectBackButton");
        _projectNameHost = this.FindControl<ContentControl>("ProjectNameHost");
        _projectRootText = this.FindControl<Button>("ProjectRootText");
        // The project path is shown as a button, so clicking it opens the current project folder.
        _projectRootText.Click += (_, _) => FolderReveal.TryOpen(_currentProjectRoot);
        _undoButton = this.FindControl<Button>("UndoButton");
        _redoButton = this.FindControl<Button>("RedoButton");
        _manageTagsButton = this.FindControl<Button>("ManageTagsButton");
        _boardSearchHost = this.FindControl<StackPanel>("BoardSearchHost");
        _boardSearchBox = this.FindControl<TextBox>("BoardSearchBox");
        _boardSearchClearButton = this.FindControl<Button>("BoardSearchClearButton");
        _boardSearchButton = this.FindControl<Button>("BoardSearchButton");
        _boardSearchIncludeDocsLabel = this.FindControl<TextBlock>("BoardSearchIncludeDocsLabel");
        _boardSearchIncludeDocsSwitch = this.FindControl<ToggleSwitch>("BoardSearchIncludeDocsSwitch");
        _boardEditButton = this.FindControl<ToggleButton>("BoardEditButton");
        _settingsButton = this.FindControl<Button>("SettingsButton");
        _helpButton = this.FindControl<ToggleButton>("HelpButton");
        _workspacePaneContainer = this.FindControl<MetalOculusPaneContainer>("WorkspacePaneContainer");
        _dashboardContentHost = this.FindControl<ContentControl>("DashboardContentHost");
        _boardEditDock = this.FindControl<Border>("BoardEditDock");
        _boardEditDockHeader = this.FindControl<Border>("BoardEditDockHeader");
        _boardEditHost = this.FindControl<ContentControl>("BoardEditHost");
        _agentsDock = this.FindControl<Border>("AgentsDock");
        _agentsDockHeader = this.FindControl<Border>("AgentsDockHeader");
        _agentsHost = this.FindControl<ContentControl>("AgentsHost");
        _agentsDockCloseButton = this.FindControl<Button>("AgentsDockCloseButton");
        _agentsDockCloseButton.Click += async (_, _) => await CloseAgentsPaneAsync();
        _cardDocumentPanel = this.FindControl<MetalOculusPane>("CardDocumentPanel");
        _cardDocumentBackButton = this.FindControl<Button>("CardDocumentBackButton");
        _helpPanel = this.FindControl<MetalOculusPane>("HelpPanel");
        _helpBackButton = this.FindControl<Button>("HelpBackButton");
        // UiZoomHost is the only lookup that throws when the control is absent; the zoom code
        // cannot work without it, while the other fields keep whatever FindControl returned.
        _uiZoomHost = this.FindControl<LayoutTransformControl>("UiZoomHost")
            ?? throw new InvalidOperationException("UiZoomHost missing from MainWindow.");
        // If the markup already set a ScaleTransform it is reused, so zoom changes act on the
        // transform actually in the layout; otherwise the one created in the constructor is
        // installed.
        if (_uiZoomHost.LayoutTransform is ScaleTransform existingZoom)
            _uiZoomTransform = existingZoom;
        else
            _uiZoomHost.LayoutTransform = _uiZoomTransform;
        _statusBar = this.FindControl<Border>("StatusBar");
        _statusBoardStatsText = this.FindControl<TextBlock>("StatusBoardStatsText");
        _statusLicensePrefix = this.FindControl<TextBlock>("StatusLicensePrefix");
        _statusLicenseLink = this.FindControl<Button>("StatusLicenseLink");
        _statusLicenseRegistered = this.FindControl<TextBlock>("StatusLicenseRegistered");
        _statusZoomSlider = this.FindControl<Slider>("StatusZoomSlider");
        _statusZoomOutButton = this.FindControl<Button>("StatusZoomOutButton");
        _statusZoomLabel = this.FindControl<TextBlock>("StatusZoomLabel");
        _statusZoomInButton = this.FindControl<Button>("StatusZoomInButton");
        // Runs only after every status-bar control has been looked up, since it configures those
        // fields.
        ConfigureStatusBar();

        // The panes persist their own layout through these delegates, and their close requests
        // route back to the window's completion methods.
        _cardDocumentPanel.SaveLayoutAsync = SaveCardDocumentLayoutAsync;
        _cardDocumentPanel.CloseRequested += (_, _) => CompleteCardDocumentClose();
        _helpPanel.SaveLayoutAsync = SaveHelpLayoutAsync;
        _helpPanel.CloseRequested += (_, _) => CompleteHelpClose();

        // Tunnel routing with handledEventsToo lets the window see these pointer and key events
        // before child controls, even when a child marks them handled.
        AddHandler(InputElement.PointerPressedEvent, OnProjectTitleEditPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.KeyDownEvent, OnBoardUndoRedoKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.KeyDownEvent, OnCardClipboardKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.KeyDownEvent, OnAttachmentPasteKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Drops are allowed on the whole window; Direct plus Bubble routing lets drops on child
        // controls reach the window handlers as they bubble up.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnWindowCardClipboardDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(DragDrop.DropEvent, OnWindowCardClipboardDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(InputElement.KeyDownEvent, OnHelpKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.KeyDownEvent, OnUiZoomKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Unlike the other key handlers, dashboard navigation passes handledEventsToo false, so it
        // is skipped for any key another handler has already marked handled.
        AddHandler(InputElement.KeyDownEvent, OnDashboardKeyboardNavigate, RoutingStrategies.Tunnel, handledEventsToo: false);
        AddHandler(InputElement.PointerWheelChangedEvent, OnUiZoomPointerWheel, RoutingStrategies.Tunnel, handledEventsToo: true);

        var shellController = new ProjectShellController(_appOptions, _projects, _projectOptions);
        _projectOpenCommands = new ProjectOpenCommandController(shellController);
        _projectStateWatcher = new ProjectStateWatcherController(_projects);
        // Raised when the watcher reloads board state written from outside this window, so the
        // dashboard can pick up the new state.
        _projectStateWatcher.StateReloaded += async (_, args) =>
            await OnForeignBoardStateReloadedAsync(args.ProjectRoot, args.State);
        // The hook forwards a snapshot only when it carries content JSON; snapshots without it are
        // persisted without the callback.
        _boardStore.BeforePersist = snapshot => { if (snapshot.ContentJson is { } json) OnBoardStoreBeforeUpdateSave(snapshot.ProjectRoot, json); };
        // Post queues the button refresh onto the UI thread, so the buttons are touched there
        // whichever thread raised Changed.
        _boardUndo.Changed += (_, _) => Dispatcher.UIThread.Post(UpdateUndoRedoButtons);

        _dashboardController = new ProjectDashboardController(_projects, _mediator, _cardDocuments);
        _cardDocumentPane = new CardDocumentPaneController(_cardDocuments);
        _cardDocumentPane.NavigationRequested += async (_, args) => await NavigateCardDocumentAsync(args.Href);
        _cardDocumentPane.DocumentDeleted += (_, _) => CloseCardDocument();
        _helpPane = new HelpPaneController(_helpDocuments);
        _helpPane.NavigationRequested += async (_, args) => await NavigateHelpAsync(args.Href);
        _externalMarkdownEditor = new ExternalMarkdownEditorCommandController(_appOptions);
        _workspacePaneContainer.ConfigurePanes();

        // Every 45 seconds the timer refreshes this window's catalog entry; the exit path stops it
        // before unregistering.
        _catalogHeartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        _catalogHeartbeatTimer.Tick += async (_, _) => await HeartbeatCatalogAsync();

        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Dodalu/Assets/logo.ico")));
        Background = AppBackgroundBrush();
        ConfigureStaticShellControls();
        // The taskbar icon is applied twice on Windows: once queued here, and again from the
        // process executable after the window has opened.
        if (OperatingSystem.IsWindows())
            WindowsTaskbarIcon.ApplyToMainWindowWhenReady(this);

        // Each step is awaited in turn: options load before theme and zoom read Current, the
        // instance is registered before placement is restored, licensing is refreshed before the
        // nag decides whether to show, and the update prompt comes before any project opens.
        Opened += async (_, _) =>
        {
            if (OperatingSystem.IsWindows())
                WindowsTaskbarIcon.ApplyFromProcessExecutable(this);
            await _appOptions.LoadAsync();
            ApplyAppTheme(_appOptions.Current.ThemeMode);
            RebuildZoomControls();
            ApplyUiZoom(_appOptions.Current.UiZoom, false);
            RestoreHelpLayout();
            _instances.Register();
            RestoreMainWindowPlacement();
            await _licenses.RefreshAsync();
            await LicenseNagView.ShowIfNeededAsync(_licenseNagHost, _licenses);
            await MaybePromptForUpdateAsync();
            await OpenFromLaunchOrWelcomeAsync();
        };
        Closing += OnMainWindowClosing;
        Closed += OnMainWindowClosed;
        _licenses.Changed += (_, _) => RefreshLicenseCornerNag();
        // Switching between light and dark variants rebuilds the background brush and the shell
        // brushes, which are computed rather than bound.
        ActualThemeVariantChanged += (_, _) =>
        {
            Background = AppBackgroundBrush();
            ApplyShellThemeBrushes();
        };
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Tears down this window in a fixed order: mark shutdown, stop the heartbeat, leave the
    /// catalog, stop watching, save pane layouts unless already saved, close panes. It returns true
    /// only when this was the last instance, a deferred update exists, and applying it succeeds; an
    /// exception while applying is logged and yields false.
    /// </summary>
    private async Task<bool> PrepareExitAndMaybeApplyDeferredUpdateAsync()
    {
        _isShuttingDown = true;
        _catalogHeartbeatTimer.Stop();
        await UnregisterCatalogAsync();
        _projectStateWatcher.Dispose();
        if (!_paneLayoutsSavedForShutdown)
            await SavePaneLayoutsForShutdownAsync();
        CloseCardDocument();
        CloseHelp();

        // UnregisterAndIsLastInstance is the first operand, so this instance is unregistered on
        // every exit; HasDeferredUpdate is only checked when it was the last one.
        if (!_instances.UnregisterAndIsLastInstance() || !_updates.HasDeferredUpdate)
            return false;

        try
        {
            return _updates.TryApplyDeferredOnLastInstanceExit();
        }
        catch (Exception ex)
        {
            await DodaluLog.ErrorAsync("Could not apply deferred Dodalu update", ex);
            return false;
        }
    }

    /// <summary>
    /// Closing the main window ends the whole desktop application lifetime, not just this window.
    /// </summary>
    private void OnMainWindowClosed(object? sender, EventArgs e)
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
    }

    /// <summary>
    /// Startup check: it runs only for packaged installs with the auto-check option on, shows
    /// nothing when no update exists, and logs failures instead of showing them.
    /// </summary>
    private async Task MaybePromptForUpdateAsync()
    {
        try
        {
            if (!_updates.IsPackagedInstall)
                return;
            if (!_appOptions.Current.AutoCheckUpdatesOnStart)
                return;

            await PromptForUpdateIfAvailableAsync(interactiveIfNone: false);
        }
        catch (Exception ex)
        {
            await DodaluLog.ErrorAsync("Could not check for Dodalu updates", ex);
        }
    }

    /// <summary>
    /// Checks once for an update; with no update it shows the status message only when
    /// interactiveIfNone is set, otherwise it offers the update and acts on the chosen outcome.
    /// </summary>
    private async Task PromptForUpdateIfAvailableAsync(bool interactiveIfNone)
    {
        var result = await _updates.CheckForUpdateAsync(CancellationToken.None);
        if (result.Update is null)
        {
            if (interactiveIfNone)
            {
                await ConfirmDialog.ShowMessageAsync(
                    this,
                    "Updates",
                    result.StatusMessage,
                    "OK",
                    DialogPlacementMode.NearLauncher);
            }
            return;
        }

        var outcome = await UpdateAvailableDialog.ShowAsync(this, result.Update);
        // Only UpdateNow and UpdateOnExit trigger work; any other outcome leaves the app
        // unchanged.
        switch (outcome)
        {
            case UpdatePromptOutcome.UpdateNow:
                try
                {
                    await UpdateProgressDialog.RunAsync(this, "Downloading Dodalu " + result.Update.Version + "…", async progress =>
                    {
                        var downloadProgress = new Progress<int>(progress.SetDownloadProgress);
                        var statusProgress = new Progress<string>(status => progress.SetIndeterminate(status));
                        // When applying needs elevation, the progress text warns that a password
                        // prompt may appear so the user can approve it.
                        if (!_updates.CanApplyWithoutElevation)
                            progress.SetStatus("Downloading Dodalu " + result.Update.Version + "…", "A password prompt may appear when applying — approve it to finish.");
                        await _updates.ApplyAndRestartAsync(result.Update, downloadProgress, statusProgress, CancellationToken.None);
                    });
                }
                catch (Exception ex)
                {
                    await DodaluLog.ErrorAsync("Could not apply Dodalu update", ex);
                    await ConfirmDialog.ShowMessageAsync(
                        this,
                        "Updates",
                        "Could not install the update: " + ex.Message,
                        "OK",
                        DialogPlacementMode.NearLauncher);
                }
                break;
            // The download happens now but installation waits until exit, where
            // PrepareExitAndMaybeApplyDeferredUpdateAsync applies it on the last instance.
            case UpdatePromptOutcome.UpdateOnExit:
                try
                {
                    await UpdateProgressDialog.RunAsync(this, "Downloading Dodalu " + result.Update.Version + "…", async progress =>
                    {
                        var downloadProgress = new Progress<int>(progress.SetDownloadProgress);
                        await _updates.DownloadAndDeferUntilExitAsync(
                            result.Update,
                            downloadProgress,
                            CancellationToken.None);
                        progress.SetIndeterminate("Download complete.");
                    });
                    // The confirmation text depends on whether applying at exit will need
                    // elevation.
                    await ConfirmDialog.ShowMessageAsync(
                        this,
                        "Updates",
                        _updates.CanApplyWithoutElevation
                            ? "Update downloaded. It will install when the last Dodalu window closes."
                            : "Update downloaded. When Dodalu exits you may be asked for your password to replace the AppImage under /opt. Approve that prompt to finish updating.",
                        "OK",
                        DialogPlacementMode.NearLauncher);
                }
                catch (Exception ex)
                {
                    await DodaluLog.ErrorAsync("Could not download update for exit apply", ex);
                    await ConfirmDialog.ShowMessageAsync(
                        this,
                        "Updates",
                        "Could not download the update: " + ex.Message,
                        "OK",
                        DialogPlacementMode.NearLauncher);
                }
                break;
        }
    }

    private async Task OpenLicenseCheckoutAsync()
    {
        // After checkout and key entry the license is refreshed, so the corner nag reflects any
        // newly entered key.
        await LicenseNagView.ShowBuyThenKeyEntryAsync(_licenseNagHost, _licenses);
        await _licenses.RefreshAsync();
        RefreshLicenseCornerNag();
    }

    /// <summary>
    /// Copies the dropped files onto a card and refreshes the dashboard. An empty list, a declined
    /// copy prompt, or a result with nothing added each return early without a refresh; failures
    /// are shown in a message dialog.
    /// </summary>
    private async Task AttachFilesToCardAsync(
        string projectRoot,
        string cardId,
        IReadOnlyList<string> absolutePaths)
    {
        if (absolutePaths.Count == 0)
            return;

        // Only paths that need copying into the project are measured and counted toward the
        // confirmation threshold.
        var needsCopy = AttachmentCopySizing.PathsNeedingCopy(projectRoot, absolutePaths);
        if (needsCopy.Count > 0)
        {
            var entries = AttachmentCopySizing.Measure(needsCopy);
            var approved = await ConfirmAttachmentCopyAsync(projectRoot, entries);
            if (!approved)
                return;
        }

        try
        {
            // The watcher is told to hold off reloads before the attachment write, so the project
            // files changed here are not reloaded as outside edits.
            _projectStateWatcher.SuppressReloadsFor(TimeSpan.FromHours(1));
            var result = await _cardAttachments.AddFilesDetailedAsync(projectRoot, cardId, absolutePaths, source: "drop");
            if (result.Added.Count == 0)
                return;

            var state = await _projects.LoadStateAsync(projectRoot);
            await RefreshDashboardStateAsync(projectRoot, state);
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(
                this,
                title: "Could not attach files",
                message: ex.Message,
                confirmText: "OK");
        }
    }

    private async Task<bool> ConfirmAttachmentCopyAsync(
        string projectRoot,
        IReadOnlyList<AttachmentCopySizing.Entry> entries,
        Control? launcher = null)
    {
        // The board asks only before copies larger in all than its threshold; turning the prompt
        // off raises that threshold out of reach.
        var features = (await _projects.LoadStateAsync(projectRoot)).Features;
        // A null ConfirmAttachmentCopies counts as on, and a null limit means 25 MB, which is
        // 26,214,400 bytes. For example, copies of 10 MB and 20 MB total 30 MB, above the limit,
        // so the dialog is shown; a single 20 MB copy is approved without asking.
        if (features.ConfirmAttachmentCopies == false
            || entries.Sum(entry => entry.Bytes) <= (features.ConfirmAttachmentCopyOverMb ?? 25) * 1024L * 1024L)
            return true;
        // The dialog's Confirmed flag is the final answer; the optional launcher is passed through
        // for dialog placement.
        return (await AttachmentCopyConfirmDialog.ShowAsync(this, projectRoot, entries, CurrentDialogPlacement, launcher)).Confirmed;
    }

    /// <summary>
    /// The paste and drop delegates capture the projectRoot given here, so rewiring for another
    /// project replaces them together with ProjectRoot.
    /// </summary>
    private void WireCardDocumentPaneForProject(string? projectRoot)
    {
        _cardDocumentPane.ProjectRoot = projectRoot;
        _cardDocumentPane.TryBuildPasteMarkdownAsync = async cardId =>
        {
            return await TryBuildSpecPasteMarkdownAsync(projectRoot, cardId);
        };
        _cardDocumentPane.TryBuildDropMarkdownAsync = async (cardId, transfer) =>
        {
            return await TryBuildSpecDropMarkdownAsync(projectRoot, cardId, transfer);
        };
    }

    /// <summary>
    /// Returns null when no clipboard is reachable from this window's top level, so the pane keeps
    /// its default paste behaviour.
    /// </summary>
    private async Task<string?> TryBuildSpecPasteMarkdownAsync(string projectRoot, string cardId)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
            return null;

        // Reloads are held off before any attachment files are written while building the
        // markdown.
        _projectStateWatcher.SuppressReloadsFor(TimeSpan.FromHours(1));
        var markdown = await _cardSpecPaste.TryBuildPasteMarkdownAsync(
            projectRoot,
            cardId,
            clipboard,
            entries => this.ConfirmAttachmentCopyAsync(projectRoot, entries));
        // Board state is captured only when markdown was produced, since a null result means
        // nothing was pasted.
        if (markdown is not null)
            await CaptureBoardStateAfterLocalWriteAsync(projectRoot);
        return markdown;
    }

    /// <summary>
    /// Same flow as the paste variant, but reads files from the drag transfer instead of the
    /// clipboard.
    /// </summary>
    private async Task<string?> TryBuildSpecDropMarkdownAsync(
        string projectRoot,
        string cardId,
        IDataTransfer transfer)
    {
        _projectStateWatcher.SuppressReloadsFor(TimeSpan.FromHours(1));
        var markdown = await _cardSpecPaste.TryBuildDropMarkdownAsync(
            projectRoot,
            cardId,
            transfer,
            entries => this.ConfirmAttachmentCopyAsync(projectRoot, entries));
        // As with paste, board state is captured only after a drop that produced markdown.
        if (markdown is not null)
            await CaptureBoardStateAfterLocalWriteAsync(projectRoot);
        return markdown;
    }
}
