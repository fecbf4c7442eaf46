/*
 * Holds the state of the app's main window: the application services it works with, the controls
 * of its shell, docks and status bar, and flags for live card editing, board editing, UI zoom,
 * board search and shutdown. The parameterless constructor resolves each service from App.Services
 * and forwards them through this(...), so every one of those registrations must exist before the
 * window is created. Several fields only make sense as groups, such as the other-boards cache with
 * its excluded root and timestamp, or a cancellation source next to a debounce timer. Constant
 * path strings supply icon geometry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.App.Services.Licensing;
using VelmeRex.Dodalu.App.Services.Updates;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;
using VelmeRex.MetalOculus.Avalonia;
using Avalonia.Platform.Storage;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Default size as a width and height pair; if assigned to Window.Width and Height, Avalonia
    /// reads them as device-independent pixels, so on a 150% display the window spans 2640 by 1440
    /// physical pixels.
    /// </summary>
    private const double DefaultWindowWidth = 1760;
    private const double DefaultWindowHeight = 960;

    private readonly AppOptionsService _appOptions;
    private readonly DodaluProjectService _projects;
    private readonly ProjectOptionsService _projectOptions;
    private readonly ProjectShellSessionService _shellSessions;
    private readonly ProjectPaneLayoutService _paneLayouts;
    private readonly CardDocumentService _cardDocuments;
    private readonly CardAttachmentService _cardAttachments;
    private readonly CardSpecPasteService _cardSpecPaste;
    private readonly CardClipboardUiService _cardClipboard;
    /// <summary>
    /// Cached list of other projects, each with its root path, name and boards by id and name; null
    /// means nothing is cached yet. It is read together with the next two fields, which record
    /// which project root was left out and when the list was built, so a stale or mismatched cache
    /// can be told apart from a current one.
    /// </summary>
    private List<(string RootPath, string Name, List<(string BoardId, string Name)> Boards)>? _otherBoardsMenuCache;
    private string? _otherBoardsMenuCacheExcludeRoot;
    private DateTimeOffset _otherBoardsMenuCacheUtc;
    private readonly HelpDocumentService _helpDocuments;
    private readonly BoardWallpaperService _wallpapers;
    private readonly WallpaperHistoryService _wallpaperHistory;
    private readonly DodaluProjectCatalog _projectCatalog;
    private readonly McpRegistrationService _mcpRegistration;
    private readonly AgentGuidanceService _agentGuidance;
    private readonly ILicenseService _licenses;
    private readonly IAppUpdateService _updates;
    private readonly AppInstanceCoordinator _instances;
    private readonly IMediator _mediator;
    private readonly DodaluBoardStore _boardStore;
    private readonly DodaluWorkStore _workStore;
    private readonly BoardUndoService _boardUndo;
    private readonly string _instanceId;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so its handler can touch controls directly,
    /// but long work inside it would stall the window.
    /// </summary>
    private readonly DispatcherTimer _catalogHeartbeatTimer;
    private readonly ContentControl _welcomeHost;
    private readonly ContentControl _licenseNagHost;
    private readonly DockPanel _dashboardShell;
    private readonly Border _projectHeader;
    private readonly ContentControl _projectNameHost;
    private readonly Button _projectRootText;
    private readonly Button _projectBackButton;
    private readonly Button _undoButton;
    private readonly Button _redoButton;
    private readonly Button _manageTagsButton;
    private readonly StackPanel _boardSearchHost;
    private readonly TextBox _boardSearchBox;
    private readonly Button _boardSearchClearButton;
    private readonly Button _boardSearchButton;
    private readonly TextBlock _boardSearchIncludeDocsLabel;
    private readonly ToggleSwitch _boardSearchIncludeDocsSwitch;
    private readonly ToggleButton _boardEditButton;
    private readonly Button _settingsButton;
    private readonly ToggleButton _helpButton;
    private bool _liveCardEditActive;
    private string? _liveEditCardId;
    private string? _liveEditStageId;
    /// <summary>
    /// A single nullable slot, so it holds at most one deferred DodaluState; a later assignment
    /// replaces an earlier one rather than queueing it.
    /// </summary>
    private DodaluState? _deferredBoardStateAfterLiveEdit;
    private Avalonia.Controls.Border? _agentsIcon;
    private Popup? _agentsPopup;
    private AgentsFlyout? _agentsFlyout;
    private readonly Border _agentsDock;
    private readonly Border _agentsDockHeader;
    private readonly ContentControl _agentsHost;
    private readonly Button _agentsDockCloseButton;
    private AboutFlyout? _appSettingsFlyout;
    private Popup? _machineAgentsPopup;
    private BoardEditFlyout? _boardEditFlyout;
    private readonly Border _boardEditDock;
    private readonly Border _boardEditDockHeader;
    private readonly ContentControl _boardEditHost;
    /// <summary>
    /// Element that keyboard focus goes back to; nullable because there may be none to return to.
    /// </summary>
    private IInputElement? _boardEditFocusReturn;
    /// <summary>
    /// A TaskCompletionSource can be completed only once, so awaiting its Task works for one wait,
    /// and a fresh instance is needed for each later wait.
    /// </summary>
    private TaskCompletionSource? _boardEditClosedTcs;
    private readonly MetalOculusPaneContainer _workspacePaneContainer;
    private readonly ContentControl _dashboardContentHost;
    private readonly MetalOculusPane _cardDocumentPanel;
    private readonly Button _cardDocumentBackButton;
    private readonly MetalOculusPane _helpPanel;
    private readonly Button _helpBackButton;
    /// <summary>
    /// Maps each pane to the element that should regain focus. The value type is nullable, so a
    /// pane can be present with no element, and keys are matched by reference unless
    /// MetalOculusPane overrides equality.
    /// </summary>
    private readonly Dictionary<MetalOculusPane, IInputElement?> _paneFocusReturn;
    private readonly LayoutTransformControl _uiZoomHost;
    private readonly Border _statusBar;
    private readonly TextBlock _statusBoardStatsText;
    private readonly TextBlock _statusLicensePrefix;
    private readonly Button _statusLicenseLink;
    private readonly TextBlock _statusLicenseRegistered;
    private readonly Slider _statusZoomSlider;
    private readonly Button _statusZoomOutButton;
    private readonly TextBlock _statusZoomLabel;
    private readonly Button _statusZoomInButton;
    private ScaleTransform? _uiZoomTransform;
    private double _uiZoom;
    /// <summary>
    /// Holding one source at a time means a newer request can cancel the token handed to the
    /// previous one before starting its own.
    /// </summary>
    private CancellationTokenSource? _uiZoomSaveCts;
    private bool _syncingZoomControls;
    private string? _currentProjectRoot;
    private bool _isBoardEditing;
    /// <summary>
    /// Debounce timer and cancellation source for board search; both are nullable and stay null
    /// until assigned.
    /// </summary>
    private DispatcherTimer? _boardSearchDebounce;
    private CancellationTokenSource? _boardSearchCts;
    private string? _projectDisplayName;
    private TextBox? _projectTitleEditBox;
    private Action? _commitProjectTitleEdit;
    private ProjectOpenCommandController? _projectOpenCommands;
    private ProjectStateWatcherController? _projectStateWatcher;
    private ProjectDashboardController? _dashboardController;
    private CardDocumentPaneController? _cardDocumentPane;
    private HelpPaneController? _helpPane;
    private ExternalMarkdownEditorCommandController? _externalMarkdownEditor;
    /// <summary>
    /// These flags start false, as all bool fields do, and live only in this window instance, so a
    /// value such as the session dismissal is not carried into a new window.
    /// </summary>
    private bool _isShuttingDown;
    private bool _helpLayoutRestored;
    private bool _allowCloseAfterMainWindowPlacementSave;
    private bool _savingMainWindowPlacementForClose;
    private bool _paneLayoutsSavedForShutdown;
    private bool _mcpSetupDismissedThisSession;
    /// <summary>
    /// SemaphoreSlim(1, 1) has an initial and maximum count of 1, so only one caller holds it at a
    /// time; a second WaitAsync waits until Release, and releasing beyond the maximum throws
    /// SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _shellSessionGate = new(1, 1);
    /// <summary>
    /// Icon geometry in path mini-language: M moves, L draws lines, C draws cubic curves, H and V
    /// draw horizontal and vertical lines, and Z closes a subpath. Every coordinate in these
    /// strings lies between 0 and 24, so the icons share one box size.
    /// </summary>
    private const string BackIconPath =
        "M20 11 L7.83 11 L13.42 5.41 L12 4 L4 12 L12 20 L13.42 18.59 L7.83 13 L20 13 Z";
    private const string TagIconPath =
        "M21.41 11.58 L12.41 2.58 C12.05 2.22 11.55 2 11 2 H4 C2.9 2 2 2.9 2 4 V11 C2 11.55 2.22 12.05 2.59 12.42 L11.58 21.41 C11.95 21.78 12.45 22 13 22 C13.55 22 14.05 21.78 14.41 21.41 L21.41 14.41 C21.78 14.05 22 13.55 22 13 C22 12.45 21.78 11.95 21.41 11.58 Z M5.5 7 C4.67 7 4 6.33 4 5.5 C4 4.67 4.67 4 5.5 4 C6.33 4 7 4.67 7 5.5 C7 6.33 6.33 7 5.5 7 Z";
    private const string GearIconPath =
        "M19.43 12.98 C19.47 12.66 19.5 12.34 19.5 12 C19.5 11.66 19.47 11.33 19.42 11.02 L21.54 9.37 L19.54 5.91 L17.04 6.92 C16.52 6.52 15.97 6.2 15.34 5.95 L14.96 3.29 L10.96 3.29 L10.58 5.95 C9.96 6.2 9.39 6.53 8.89 6.92 L6.38 5.91 L4.38 9.37 L6.5 11.02 C6.45 11.34 6.42 11.67 6.42 12 C6.42 12.33 6.45 12.66 6.5 12.98 L4.38 14.63 L6.38 18.09 L8.89 17.08 C9.4 17.48 9.96 17.8 10.58 18.05 L10.96 20.71 L14.96 20.71 L15.34 18.05 C15.96 17.8 16.53 17.47 17.04 17.08 L19.54 18.09 L21.54 14.63 Z M12.96 15.5 C11.03 15.5 9.46 13.93 9.46 12 C9.46 10.07 11.03 8.5 12.96 8.5 C14.89 8.5 16.46 10.07 16.46 12 C16.46 13.93 14.89 15.5 12.96 15.5 Z";
    private const string UndoIconPath =
        "M12.5 8 C9.85 8 7.45 9 5.6 10.8 L2 7 V16 H11 L7.38 12.38 C8.77 11.22 10.54 10.5 12.5 10.5 C16.04 10.5 19.05 12.89 20.1 16.2 L22.47 15.4 C21.08 11.33 17.15 8 12.5 8 Z";
    private const string RedoIconPath =
        "M18.4 10.8 C16.55 9 14.15 8 11.5 8 C6.85 8 2.92 11.33 1.53 15.4 L3.9 16.2 C4.95 12.89 7.96 10.5 11.5 10.5 C13.46 10.5 15.23 11.22 16.62 12.38 L13 16 H22 V7 L18.4 10.8 Z";
    /// <summary>
    /// After the first Z a second subpath lies inside the first; whether it shows as a hole depends
    /// on the fill rule of the geometry built from it.
    /// </summary>
    private const string SearchIconPath =
        "M15.5 14 L14.71 14 L14.43 13.73 C15.41 12.59 16 11.11 16 9.5 C16 5.91 13.09 3 9.5 3 C5.91 3 3 5.91 3 9.5 C3 13.09 5.91 16 9.5 16 C11.11 16 12.59 15.41 13.73 14.43 L14 14.71 L14 15.5 L19 20.49 L20.49 19 L15.5 14 Z M9.5 14 C7.01 14 5 11.99 5 9.5 C5 7.01 7.01 5 9.5 5 C11.99 5 14 7.01 14 9.5 C14 11.99 11.99 14 9.5 14 Z";
    private const string SearchClearIconPath =
        "M19 6.41 L17.59 5 L12 10.59 L6.41 5 L5 6.41 L10.59 12 L5 17.59 L6.41 19 L12 13.41 L17.59 19 L19 17.59 L13.41 12 Z";
    private const string HelpIconPath =
        "M12 2 C6.48 2 2 6.48 2 12 C2 17.52 6.48 22 12 22 C17.52 22 22 17.52 22 12 C22 6.48 17.52 2 12 2 Z M13 19 L11 19 L11 17 L13 17 L13 19 Z M15.07 11.25 C14.66 11.86 14.08 12.31 13.5 12.66 L13.5 14 L11.5 14 L11.5 12.1 C12.28 11.7 13 11.14 13 10 C13 8.9 12.1 8 11 8 C9.9 8 9 8.9 9 10 L7 10 C7 7.79 8.79 6 11 6 C13.21 6 15 7.79 15 10 C15 10.47 14.87 10.91 14.66 11.29 L15.07 11.25 Z";

    /// <summary>
    /// Resolves twenty services through GetRequiredService, which throws InvalidOperationException
    /// for any type that is not registered, so App.Services must be built with all of them before
    /// this window is constructed. The resolved values are passed in the order listed; if the
    /// services are registered as singletons, every window built this way shares the same
    /// instances.
    /// </summary>
    public MainWindow() : this(
        App.Services.GetRequiredService<AppOptionsService>(),
        App.Services.GetRequiredService<DodaluProjectService>(),
        App.Services.GetRequiredService<ProjectOptionsService>(),
        App.Services.GetRequiredService<ProjectShellSessionService>(),
        App.Services.GetRequiredService<ProjectPaneLayoutService>(),
        App.Services.GetRequiredService<CardDocumentService>(),
        App.Services.GetRequiredService<CardAttachmentService>(),
        App.Services.GetRequiredService<HelpDocumentService>(),
        App.Services.GetRequiredService<BoardWallpaperService>(),
        App.Services.GetRequiredService<WallpaperHistoryService>(),
        App.Services.GetRequiredService<DodaluProjectCatalog>(),
        App.Services.GetRequiredService<McpRegistrationService>(),
        App.Services.GetRequiredService<AgentGuidanceService>(),
        App.Services.GetRequiredService<ILicenseService>(),
        App.Services.GetRequiredService<IAppUpdateService>(),
        App.Services.GetRequiredService<AppInstanceCoordinator>(),
        App.Services.GetRequiredService<IMediator>(),
        App.Services.GetRequiredService<DodaluBoardStore>(),
        App.Services.GetRequiredService<DodaluWorkStore>(),
        App.Services.GetRequiredService<BoardUndoService>())
    {
    }
}
