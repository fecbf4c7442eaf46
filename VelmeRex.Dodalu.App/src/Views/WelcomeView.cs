/*
 * Builds the boards page as one Grid: a header of tools, an MCP setup panel, a scrolling wrap of
 * tiles, a settings pane on the right, and the corner nag drawn on top. User actions are only
 * turned into events, and the window reacts by calling back into methods such as SetBoards,
 * SetBoardSortPrefs, ShowMcpSetup and ShowSettingsContent. _boardPaths mirrors the tile order and
 * feeds both drag reordering and the arrangement captured when leaving an automatic sort.
 * _syncingSortControls keeps the sort controls from raising BoardSortPrefsChanged while the window
 * pushes stored preferences into them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// The boards page shown when no board is open: one tile per known board (click opens, dragging a
/// tile onto another reorders, the context menu opens in a new window or removes), new board, open
/// folder, the board sort, the machine agents, settings and help buttons, the MCP setup panel, the
/// app-settings side pane and the licence corner nag. It only raises events; the window acts on them.
/// </summary>
public sealed class WelcomeView : UserControl
{
    private readonly WrapPanel _tiles = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock _emptyText;
    private readonly Button _newBoardButton;
    private readonly ComboBox _sortBox;
    private readonly ToggleButton _descendingButton;
    private readonly ToggleButton _helpButton;
    private readonly Border _mcpSetupPanel;
    private readonly TextBlock _mcpSetupTitle = new() { FontWeight = FontWeight.SemiBold, FontSize = 15 };
    private readonly TextBlock _mcpSetupText = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
    private readonly StackPanel _mcpSetupOptions = new() { Orientation = Orientation.Horizontal, Spacing = 16 };
    private readonly Button _mcpSetupInstallButton = new() { Content = "Set Up" };
    private readonly Border _settingsPane;
    private readonly ContentControl _settingsHost = new();
    private readonly LicenseCornerNag _licenseCornerNag = new();
    /// <summary>
    /// Index i here is the path of _tiles.Children[i]; both are rebuilt together only in SetBoards.
    /// </summary>
    private readonly List<string> _boardPaths = new();
    /// <summary>
    /// Set only by SetBoardSortPrefs, so it reflects the last preferences the window pushed, not
    /// the combo box selection.
    /// </summary>
    private bool _autoSort;
    private bool _syncingSortControls;

    public WelcomeView()
    {
        _newBoardButton = new Button { Content = "New Board" };
        _newBoardButton.Click += (_, _) => NewBoardRequested?.Invoke(this, _newBoardButton);
        var openFolderButton = new Button { Content = "Open Folder…" };
        openFolderButton.Click += (_, _) => OpenFolderRequested?.Invoke(this, EventArgs.Empty);

        // Items follow BoardSortModes.All in order, so SelectedIndex indexes All directly when
        // prefs are pushed and when the selection is read back.
        _sortBox = new ComboBox
        {
            ItemsSource = BoardSortModes.All.Select(BoardSortModes.DisplayName).ToList(),
            MinWidth = 150
        };
        // Only a change of sort mode can leave an automatic sort, so only this handler asks for
        // the on-screen order to be kept.
        _sortBox.SelectionChanged += (_, _) => OnSortControlsChanged(lockArrangement: true);
        _descendingButton = new ToggleButton();
        // This also fires when SetBoardSortPrefs sets IsChecked, which is why
        // OnSortControlsChanged checks the sync flag.
        _descendingButton.IsCheckedChanged += (_, _) => OnSortControlsChanged(lockArrangement: false);

        var agentsButton = new Button { Content = "Agents" };
        ToolTip.SetTip(agentsButton, "Register Dodalu MCP with the AI clients on this computer");
        agentsButton.Click += (_, _) => AgentsRequested?.Invoke(this, agentsButton);
        var settingsButton = new Button { Content = "Settings" };
        // Settings and the pane's close button raise the same event. The view never opens or
        // closes the pane itself, so the window can use IsSettingsOpen to decide.
        settingsButton.Click += (_, _) => AboutRequested?.Invoke(this, EventArgs.Empty);
        _helpButton = new ToggleButton { Content = "Help" };
        ToolTip.SetTip(_helpButton, "Help (F1)");
        // Clicking toggles the button's own check state. SetHelpOpen lets the window set it to the
        // actual help state afterwards.
        _helpButton.Click += (_, _) => HelpRequested?.Invoke(this, EventArgs.Empty);

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        tools.Children.AddRange([_newBoardButton, openFolderButton, _sortBox, _descendingButton, agentsButton, settingsButton, _helpButton]);
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(24, 20, 24, 8) };
        header.Children.Add(new TextBlock { Text = "Boards", FontSize = 24, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(tools.WithGridColumn(1));

        // Collects checked boxes in panel order, disabled ones included, and reads each kind from
        // the Tag that ShowMcpSetup stored. With three boxes where the first and third are
        // checked, the list holds those two kinds.
        _mcpSetupInstallButton.Click += (_, _) => McpSetupInstallRequested?.Invoke(this, _mcpSetupOptions.Children
            .OfType<CheckBox>()
            .Where(box => box.IsChecked == true)
            .Select(box => (McpClientKind)box.Tag!)
            .ToList());
        var notNowButton = new Button { Content = "Not Now" };
        notNowButton.Click += (_, _) =>
        {
            // The panel is hidden locally before the event is raised, so it disappears whatever
            // the handler does.
            HideMcpSetup();
            McpSetupDismissed?.Invoke(this, EventArgs.Empty);
        };
        var mcpButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        mcpButtons.Children.AddRange([_mcpSetupInstallButton, notNowButton]);
        var mcpContent = new StackPanel { Spacing = 8 };
        mcpContent.Children.AddRange([_mcpSetupTitle, _mcpSetupText, _mcpSetupOptions, mcpButtons]);
        _mcpSetupPanel = new Border
        {
            Margin = new Thickness(24, 0, 24, 8),
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.Parse("#566173")),
            IsVisible = false,
            Child = mcpContent
        };

        _emptyText = new TextBlock
        {
            Text = "No boards yet. Create one with New Board, or open a folder.",
            Margin = new Thickness(24),
            Opacity = 0.7
        };
        var list = new StackPanel();
        list.Children.AddRange([_emptyText, _tiles]);
        _tiles.Margin = new Thickness(20, 4, 20, 20);
        var scroll = new ScrollViewer { Content = list };

        var closeSettingsButton = new Button { Content = "✕" };
        closeSettingsButton.Click += (_, _) => AboutRequested?.Invoke(this, EventArgs.Empty);
        var settingsHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(16, 12, 12, 4) };
        settingsHeader.Children.Add(new TextBlock { Text = "Settings", FontSize = 16, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        settingsHeader.Children.Add(closeSettingsButton.WithGridColumn(1));
        var settingsContent = new DockPanel();
        settingsContent.Children.Add(settingsHeader.DockTop());
        settingsContent.Children.Add(new ScrollViewer { Content = _settingsHost });
        // Placed in an Auto column, so while hidden it takes no width and the page fills the
        // window.
        _settingsPane = new Border
        {
            Width = 420,
            BorderThickness = new Thickness(1, 0, 0, 0),
            BorderBrush = new SolidColorBrush(Color.Parse("#566173")),
            IsVisible = false,
            Child = settingsContent
        };

        var page = new DockPanel();
        page.Children.Add(header.DockTop());
        page.Children.Add(_mcpSetupPanel.DockTop());
        page.Children.Add(scroll);
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        body.Children.Add(page);
        body.Children.Add(_settingsPane.WithGridColumn(1));

        _licenseCornerNag.BuyRequested += (_, _) => LicensePayRequested?.Invoke(this, EventArgs.Empty);
        // The nag is added after the body, so it is drawn over it.
        var root = new Grid();
        root.Children.Add(body);
        root.Children.Add(_licenseCornerNag);
        Content = root;
        // The defaults go through SetBoardSortPrefs, so no sort event is raised during
        // construction, and the empty board list shows the empty text.
        SetBoardSortPrefs(false, BoardSortBy.AsArranged, true);
        SetBoards(Array.Empty<BoardTileModel>());
    }

    public event EventHandler<Control>? NewBoardRequested;

    public event EventHandler<string>? OpenBoardRequested;

    public event EventHandler? OpenFolderRequested;

    public event EventHandler<string>? RemoveBoardRequested;

    public event EventHandler<string>? LaunchBoardRequested;

    public event EventHandler? AboutRequested;

    public event EventHandler<Control>? AgentsRequested;

    public event EventHandler? HelpRequested;

    public event EventHandler<BoardSortPrefsChangedEventArgs>? BoardSortPrefsChanged;

    /// <summary>Raised with every shown board path in the new order after a tile is dragged onto another.</summary>
    public event EventHandler<IReadOnlyList<string>>? BoardsReordered;

    public event EventHandler? LicensePayRequested;

    public event EventHandler? McpSetupDismissed;

    public event EventHandler<IReadOnlyList<McpClientKind>>? McpSetupInstallRequested;

    public bool IsSettingsOpen => _settingsPane.IsVisible;

    /// <summary>Shows the stored sort without raising <see cref="BoardSortPrefsChanged"/>.</summary>
    public void SetBoardSortPrefs(bool autoSort, BoardSortBy sortBy, bool descending)
    {
        _syncingSortControls = true;
        try
        {
            _autoSort = autoSort;
            // A mode missing from All gives -1, and Math.Max turns it into 0, so the first mode is
            // selected.
            _sortBox.SelectedIndex = Math.Max(0, Array.IndexOf(BoardSortModes.All, BoardSortModes.Normalize(sortBy)));
            _descendingButton.IsChecked = descending;
            _descendingButton.Content = descending ? "↓" : "↑";
            ToolTip.SetTip(_descendingButton, descending ? "Descending" : "Ascending");
            // The direction means nothing for the hand-made arrangement.
            _descendingButton.IsEnabled = autoSort;
        }
        finally
        {
            _syncingSortControls = false;
        }
    }

    /// <summary>Shows the tiles in the given order; the window has already sorted them.</summary>
    public void SetBoards(IReadOnlyList<BoardTileModel> boards)
    {
        // Every call rebuilds all tiles and thumbnails from scratch.
        _tiles.Children.Clear();
        _boardPaths.Clear();
        foreach (var board in boards)
        {
            _boardPaths.Add(board.Path);
            _tiles.Children.Add(BuildTile(board));
        }

        _emptyText.IsVisible = boards.Count == 0;
    }

    /// <summary>Focuses the first tile, or New Board when there is none, once the page is laid out.</summary>
    public void FocusDefaultTarget()
    {
        // Posted at Loaded priority so the focus call runs after the new tiles are laid out. The
        // cast lets ?? pick between a tile and the button.
        Dispatcher.UIThread.Post(
            () => ((Control?)_tiles.Children.FirstOrDefault() ?? _newBoardButton).Focus(NavigationMethod.Tab),
            DispatcherPriority.Loaded);
    }

    public void SetLicensePayVisible(bool visible, bool welcomePeriod) =>
        _licenseCornerNag.SetVisible(visible, welcomePeriod);

    /// <summary>Offers the given clients with a check box each; Set Up raises the checked ones.</summary>
    public void ShowMcpSetup(string title, string text, IReadOnlyList<AgentClientOption> options)
    {
        _mcpSetupOptions.Children.Clear();
        foreach (var option in options)
        {
            _mcpSetupOptions.Children.Add(new CheckBox
            {
                Content = option.Label,
                IsChecked = option.IsSelected,
                IsEnabled = option.IsEnabled,
                Tag = option.Kind
            });
        }

        ShowMcpPanel(title, text, canInstall: true);
    }

    /// <summary>The same panel with text only and no clients to set up.</summary>
    public void ShowMcpSetupNotice(string title, string text)
    {
        _mcpSetupOptions.Children.Clear();
        ShowMcpPanel(title, text, canInstall: false);
    }

    public void HideMcpSetup() => _mcpSetupPanel.IsVisible = false;

    public void ShowSettingsContent(Control content)
    {
        _settingsHost.Content = content;
        _settingsPane.IsVisible = true;
    }

    public void HideSettingsContent()
    {
        _settingsHost.Content = null;
        _settingsPane.IsVisible = false;
    }

    public void SetHelpOpen(bool isOpen) => _helpButton.IsChecked = isOpen;

    private void ShowMcpPanel(string title, string text, bool canInstall)
    {
        _mcpSetupTitle.Text = title;
        _mcpSetupText.Text = text;
        _mcpSetupOptions.IsVisible = canInstall;
        _mcpSetupInstallButton.IsVisible = canInstall;
        _mcpSetupPanel.IsVisible = true;
    }

    private void OnSortControlsChanged(bool lockArrangement)
    {
        // Returns while values are being pushed in, and when the combo box has no selection.
        if (_syncingSortControls || _sortBox.SelectedIndex < 0)
            return;

        var sortBy = BoardSortModes.All[_sortBox.SelectedIndex];
        var autoSort = BoardSortModes.IsAutoSort(sortBy);
        // Leaving an automatic sort for As Arranged keeps the order on screen as the arrangement,
        // so the tiles do not jump back to an older hand-made order.
        var arrangement = lockArrangement && _autoSort && !autoSort ? _boardPaths.ToList() : null;
        BoardSortPrefsChanged?.Invoke(this, new BoardSortPrefsChangedEventArgs(
            autoSort,
            sortBy,
            _descendingButton.IsChecked == true,
            arrangement));
    }

    private Button BuildTile(BoardTileModel board)
    {
        var thumbnail = new BoardThumbnailControl { Height = 120 };
        // Without a board state, the thumbnail stays an empty 120-high area.
        if (board.State is not null)
            thumbnail.SetBoard(board.State, board.Wallpaper, board.BackgroundColor);

        var content = new StackPanel { Spacing = 6 };
        content.Children.AddRange(
        [
            thumbnail,
            new TextBlock { Text = board.Title, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
            new TextBlock { Text = board.Path, FontSize = 11, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis }
        ]);
        var tile = new Button
        {
            Width = 240,
            Margin = new Thickness(4),
            Padding = new Thickness(8),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = content,
            Tag = board.Path
        };
        ToolTip.SetTip(tile, board.Path);
        tile.Click += (_, _) => OpenBoardRequested?.Invoke(this, board.Path);
        tile.ContextMenu = new ContextMenu
        {
            ItemsSource = new[]
            {
                MenuItem("Open", () => OpenBoardRequested?.Invoke(this, board.Path)),
                MenuItem("Open in New Window", () => LaunchBoardRequested?.Invoke(this, board.Path)),
                MenuItem("Remove from List", () => RemoveBoardRequested?.Invoke(this, board.Path))
            }
        };
        // The pressed button keeps the pointer, so the release arrives here even over another tile.
        tile.AddHandler(PointerReleasedEvent, OnTilePointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        return tile;
    }

    private static MenuItem MenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    private void OnTilePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Only left-button releases on a tile count. A plain click also releases on its own tile,
        // and the check for target equals source below ends there.
        if (sender is not Button { Tag: string source } || e.InitialPressMouseButton != MouseButton.Left)
            return;

        // Child Bounds are in the panel's coordinates, so the release point is taken relative to
        // _tiles. A release over a gap or outside the panel finds no tile.
        var point = e.GetPosition(_tiles);
        var target = _tiles.Children.FirstOrDefault(child => child.Bounds.Contains(point));
        if (target is not Button { Tag: string targetPath } || targetPath == source)
            return;

        // Example with [A,B,C,D]: dragging A onto C removes A to give [B,C,D], then inserts at C's
        // old index 2 to give [B,C,A,D]. Dragging D onto B gives [A,D,B,C], so a forward drag
        // lands after the target and a backward drag lands before it.
        var order = _boardPaths.ToList();
        order.Remove(source);
        order.Insert(_boardPaths.IndexOf(targetPath), source);
        // The tiles are not moved here; the new order appears only when the window calls
        // SetBoards.
        BoardsReordered?.Invoke(this, order);
    }
}
