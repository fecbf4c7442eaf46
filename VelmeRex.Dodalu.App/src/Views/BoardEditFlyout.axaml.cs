using System.Collections.ObjectModel;
using System.Security.Cryptography;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using AControl = Avalonia.Controls.Control;
using DockPanel = Avalonia.Controls.DockPanel;
using Image = Avalonia.Controls.Image;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// Edits board-scoped colors and appearance.
/// </summary>
public sealed partial class BoardEditFlyout : UserControl
{
    private const int PersistDebounceMs = 280;
    private const double ThumbWidth = 78;
    private const double ThumbHeight = 52;
    private readonly string _projectRoot;
    private readonly string _projectId;
    private readonly IMediator _mediator;
    private readonly BoardWallpaperService _wallpapers;
    private readonly WallpaperHistoryService _wallpaperHistory;
    private readonly Func<BoardAppearance, string, Task> _previewAsync;
    private readonly Func<string, Task> _themeChangedAsync;
    private readonly Func<BoardFeatures, Task<bool>> _featuresChangedAsync;
    private readonly Func<Task> _preferencesChangedAsync;
    private readonly Func<bool, Task> _useSharedLookChangedAsync;
    private readonly Func<Task> _moveToFolderAsync;
    private readonly Func<AControl, Task> _saveAsTemplateAsync;
    private readonly Func<AControl, Task> _loadLookPresetAsync;
    private readonly bool _showSharedLook;
    private readonly bool _showMoveToFolder;
    private readonly Border _rootBorder;
    private readonly TextBox _specDocumentsDirectoryBox;
    private readonly NumericUpDown _summaryDisplayLengthBox;
    private readonly StackPanel _colorSectionsHost;
    private readonly Slider _columnOpacitySlider;
    private readonly TextBlock _columnOpacityValueText;
    private readonly UniformGrid _wallpaperThumbGrid;
    private readonly StackPanel _wallpaperModePanel;
    private readonly ComboBox _wallpaperModeBox;
    private readonly ComboBox _themeModeBox;
    private readonly ToggleSwitch _useNumbersSwitch;
    private readonly ToggleSwitch _showTagFiltersSwitch;
    private readonly ToggleSwitch _showTagsOnCardsSwitch;
    private readonly ToggleSwitch _showAttachmentCountSwitch;
    private readonly ToggleSwitch _useSpecsSwitch;
    private readonly ToggleSwitch _useCardArchiveSwitch;
    private readonly ToggleSwitch _useColumnHeaderCardOpsSwitch;
    private readonly ToggleSwitch _showStageCardCountsSwitch;
    private readonly ToggleSwitch _showBucketCardCountsSwitch;
    private readonly ToggleSwitch _stageTitleOnOwnRowSwitch;
    private readonly ToggleSwitch _centerStageTitlesSwitch;
    private readonly ToggleSwitch _useEffortSwitch;
    private readonly ToggleSwitch _allowMcpEffortWritesSwitch;
    private readonly ToggleSwitch _hideEmptyEffortBubblesSwitch;
    private readonly ToggleSwitch _showRemainingEffortSwitch;
    private readonly ToggleSwitch _showSpentEffortSwitch;
    private readonly Border _stagesGroup;
    private readonly Border _cardsGroup;
    private readonly Border _effortTrackingGroup;
    private readonly StackPanel _effortTrackingDetails;
    private readonly TextBox _effortSuffixBox;
    private readonly ToggleSwitch _useSharedLookSwitch;
    private readonly StackPanel _sharedLookPanel;
    private readonly StackPanel _moveToFolderPanel;
    private readonly Button _moveToFolderButton;
    private readonly Button _saveAsTemplateButton;
    private readonly Button _loadLookPresetButton;
    private readonly TabControl _boardEditTabs;
    private readonly TabItem _tagsTab;
    private readonly ContentControl _tagsHost;
    private CancellationTokenSource? _persistCts;
    private bool _suppressPersist;
    private string? _wallpaperFile;
    private string? _selectedWallpaperKey;
    private string? _lastAppearanceSignature;
    private ToggleSwitch _changeSelectedCardColorsSwitch = null!;
    private ManageTagsDialog? _tagsEditor;

#if BOARD_EDIT_FLYOUT_APPLY // A second copy of the flyout's setup (built empty, then seeded by Apply); the constructor in BoardEditFlyout.Features.cs is the one built.
    public BoardEditFlyout(
        string projectRoot,
        string projectId,
        IMediator mediator,
        BoardWallpaperService wallpapers,
        WallpaperHistoryService wallpaperHistory,
        Func<BoardAppearance, string, Task> previewAsync,
        Func<string, Task> themeChangedAsync,
        Func<BoardFeatures, Task<bool>> featuresChangedAsync,
        Func<Task> preferencesChangedAsync,
        Func<bool, Task> useSharedLookChangedAsync,
        bool showSharedLook,
        Func<Task> moveToFolderAsync,
        bool showMoveToFolder,
        Func<AControl, Task> saveAsTemplateAsync,
        Func<AControl, Task> loadLookPresetAsync)
    {
        // Must run before the FindControl lookups below. The null-forgiving operator assumes every
        // named control exists in the markup.
        InitializeComponent();
        _projectRoot = projectRoot;
        _projectId = projectId;
        _mediator = mediator;
        _wallpapers = wallpapers;
        _wallpaperHistory = wallpaperHistory;
        _previewAsync = previewAsync;
        _themeChangedAsync = themeChangedAsync;
        _featuresChangedAsync = featuresChangedAsync;
        _preferencesChangedAsync = preferencesChangedAsync;
        _useSharedLookChangedAsync = useSharedLookChangedAsync;
        _showSharedLook = showSharedLook;
        _moveToFolderAsync = moveToFolderAsync;
        _showMoveToFolder = showMoveToFolder;
        _saveAsTemplateAsync = saveAsTemplateAsync;
        _loadLookPresetAsync = loadLookPresetAsync;

        _rootBorder = this.FindControl<Border>("RootBorder")!;
        _specDocumentsDirectoryBox = this.FindControl<TextBox>("SpecDocumentsDirectoryBox")!;
        _summaryDisplayLengthBox = this.FindControl<NumericUpDown>("SummaryDisplayLengthBox")!;
        _colorSectionsHost = this.FindControl<StackPanel>("ColorSectionsHost")!;
        _columnOpacitySlider = this.FindControl<Slider>("ColumnOpacitySlider")!;
        _columnOpacityValueText = this.FindControl<TextBlock>("ColumnOpacityValueText")!;
        _wallpaperThumbGrid = this.FindControl<UniformGrid>("WallpaperThumbGrid")!;
        _wallpaperModePanel = this.FindControl<StackPanel>("WallpaperModePanel")!;
        _wallpaperModeBox = this.FindControl<ComboBox>("WallpaperModeBox")!;
        _themeModeBox = this.FindControl<ComboBox>("ThemeModeBox")!;
        _useNumbersSwitch = this.FindControl<ToggleSwitch>("UseNumbersSwitch")!;
        _showTagFiltersSwitch = this.FindControl<ToggleSwitch>("ShowTagFiltersSwitch")!;
        _showTagsOnCardsSwitch = this.FindControl<ToggleSwitch>("ShowTagsOnCardsSwitch")!;
        _showAttachmentCountSwitch = this.FindControl<ToggleSwitch>("ShowAttachmentCountSwitch")!;
        _useSpecsSwitch = this.FindControl<ToggleSwitch>("UseSpecsSwitch")!;
        _useCardArchiveSwitch = this.FindControl<ToggleSwitch>("UseCardArchiveSwitch")!;
        _useColumnHeaderCardOpsSwitch = this.FindControl<ToggleSwitch>("UseColumnHeaderCardOpsSwitch")!;
        _showStageCardCountsSwitch = this.FindControl<ToggleSwitch>("ShowStageCardCountsSwitch")!;
        _showBucketCardCountsSwitch = this.FindControl<ToggleSwitch>("ShowBucketCardCountsSwitch")!;
        _stageTitleOnOwnRowSwitch = this.FindControl<ToggleSwitch>("StageTitleOnOwnRowSwitch")!;
        _centerStageTitlesSwitch = this.FindControl<ToggleSwitch>("CenterStageTitlesSwitch")!;
        _useEffortSwitch = this.FindControl<ToggleSwitch>("UseEffortSwitch")!;
        _allowMcpEffortWritesSwitch = this.FindControl<ToggleSwitch>("AllowMcpEffortWritesSwitch")!;
        _hideEmptyEffortBubblesSwitch = this.FindControl<ToggleSwitch>("HideEmptyEffortBubblesSwitch")!;
        _showRemainingEffortSwitch = this.FindControl<ToggleSwitch>("ShowRemainingEffortSwitch")!;
        _showSpentEffortSwitch = this.FindControl<ToggleSwitch>("ShowSpentEffortSwitch")!;
        _stagesGroup = this.FindControl<Border>("StagesGroup")!;
        _cardsGroup = this.FindControl<Border>("CardsGroup")!;
        _effortTrackingGroup = this.FindControl<Border>("EffortTrackingGroup")!;
        _effortTrackingDetails = this.FindControl<StackPanel>("EffortTrackingDetails")!;
        _effortSuffixBox = this.FindControl<TextBox>("EffortSuffixBox")!;
        _useSharedLookSwitch = this.FindControl<ToggleSwitch>("UseSharedLookSwitch")!;
        _changeSelectedCardColorsSwitch = this.FindControl<ToggleSwitch>("ChangeSelectedCardColorsSwitch")!;
        _sharedLookPanel = this.FindControl<StackPanel>("SharedLookPanel")!;
        _moveToFolderPanel = this.FindControl<StackPanel>("MoveToFolderPanel")!;
        _moveToFolderButton = this.FindControl<Button>("MoveToFolderButton")!;
        _saveAsTemplateButton = this.FindControl<Button>("SaveAsTemplateButton")!;
        _loadLookPresetButton = this.FindControl<Button>("LoadLookPresetButton")!;
        _boardEditTabs = this.FindControl<TabControl>("BoardEditTabs")!;
        _tagsTab = this.FindControl<TabItem>("TagsTab")!;
        _tagsHost = this.FindControl<ContentControl>("TagsHost")!;

        SizeChanged += OnSizeChanged;
        // The shared-look visibility is recomputed whenever any of these three controls changes.
        _useSharedLookSwitch.IsCheckedChanged += (_, _) => ApplySharedLookVisibility();
        _themeModeBox.SelectionChanged += (_, _) => ApplySharedLookVisibility();
        _wallpaperModeBox.SelectionChanged += (_, _) => ApplySharedLookVisibility();
        _moveToFolderButton.Click += OnMoveToFolderClicked;
        _saveAsTemplateButton.Click += OnSaveAsTemplateClicked;
        _loadLookPresetButton.Click += OnLoadLookPresetClicked;

        // Hooked last, after every control field has been assigned, because the handlers read
        // other controls.
        HookPersistChanges();
        this.AttachedToVisualTree += OnAttachedToVisualTree;
    }

    /// <summary>
    /// Snapshot of the current look-related visibility. A null (indeterminate) card-colors switch
    /// counts as shown. ToDictionary throws if two sections share a SectionId, so section IDs must
    /// be unique.
    /// </summary>
    public BoardScreenLookVisibility GetScreenLookVisibility() => new(
        UseSharedLook: _useSharedLookSwitch.IsChecked == true,
        ShowWallpaperMode: IsWallpaperModeVisible(),
        ShowColumnOpacity: IsColumnOpacityVisible(),
        ShowChangeSelectedCardColors: _changeSelectedCardColorsSwitch.IsChecked != false,
        ColorSectionVisibility: _colorSectionsHost.Children
            .OfType<BoardColorSection>()
            .ToDictionary(section => section.SectionId, section => section.IsLinkedColorVisible));

    public void Apply(
        AControl host,
        BoardAppearance appearance,
        BoardPreferences preferences,
        BoardFeatures features,
        BoardScreenLookVisibility screenLook,
        ObservableCollection<DodaluColorVariable> variables,
        ObservableCollection<DodaluColorVariable> groupChipVariables)
    {
        // Assigning values to the controls below raises their change events, and those handlers
        // are already hooked. This flag stays set until the finally block so that loading a board
        // does not queue a persist or fire the shared-look callback.
        _suppressPersist = true;
        try
        {
            // A missing spec folder is shown as an empty box.
            _specDocumentsDirectoryBox.Text = preferences.SpecDocumentsDirectory ?? "";
            _summaryDisplayLengthBox.Value = preferences.SummaryDisplayLength;
            _columnOpacitySlider.Value = appearance.ColumnOpacity;
            _themeModeBox.SelectedIndex = ThemeIndex(appearance.ThemeMode);
            _useNumbersSwitch.IsChecked = features.UseNumbers;
            _showTagFiltersSwitch.IsChecked = features.ShowTagFilters;
            _showTagsOnCardsSwitch.IsChecked = features.ShowTagsOnCards;
            _showAttachmentCountSwitch.IsChecked = features.ShowAttachmentCount;
            _useSpecsSwitch.IsChecked = features.UseSpecs;
            _useCardArchiveSwitch.IsChecked = features.UseCardArchive;
            _useColumnHeaderCardOpsSwitch.IsChecked = features.UseColumnHeaderCardOps;
            _showStageCardCountsSwitch.IsChecked = features.ShowStageCardCounts;
            _showBucketCardCountsSwitch.IsChecked = features.ShowBucketCardCounts;
            _stageTitleOnOwnRowSwitch.IsChecked = features.StageTitleOnOwnRow;
            _centerStageTitlesSwitch.IsChecked = features.CenterStageTitles;
            _useEffortSwitch.IsChecked = features.UseEffort;
            // Called directly because IsCheckedChanged does not fire when the loaded value equals
            // the current one. Without this call the effort details could keep the visibility from
            // the previous board.
            UpdateEffortTrackingGroup();
            _allowMcpEffortWritesSwitch.IsChecked = features.AllowMcpEffortWrites;
            _hideEmptyEffortBubblesSwitch.IsChecked = features.HideEmptyEffortBubbles;
            _showRemainingEffortSwitch.IsChecked = features.ShowRemainingEffort;
            _showSpentEffortSwitch.IsChecked = features.ShowSpentEffort;
            // A null, empty or whitespace suffix is shown as "pts". Because this runs while
            // suppressed, the default is not saved until some later edit queues a persist.
            _effortSuffixBox.Text = string.IsNullOrWhiteSpace(preferences.EffortSuffix)
                ? "pts"
                : preferences.EffortSuffix;
            // These visibility flags are fixed at construction and reapplied on each load.
            _moveToFolderPanel.IsVisible = _showMoveToFolder;
            _useSharedLookSwitch.IsChecked = appearance.UseSharedLook;
            _useSharedLookSwitch.IsVisible = _showSharedLook;
            _selectedWallpaperKey = appearance.WallpaperKey;

            // Cleared first so that repeated Apply calls replace the color sections instead of
            // stacking them.
            _colorSectionsHost.Children.Clear();
            foreach (var section in BoardScreenChrome.CreateColorSections(
                         variables,
                         groupChipVariables,
                         host,
                         ReadColorPair,
                         screenLook))
                _colorSectionsHost.Children.Add(section);

            AddPaletteSwatchRow(variables, groupChipVariables);
            BuildWallpaperThumbnails();
            ApplySharedLookVisibility();
        }
        finally
        {
            _suppressPersist = false;
            // Runs after the flag is cleared, even if building the sections threw. It records the
            // signature of the appearance that was just loaded, so later edits are compared
            // against the stored state rather than an older one.
            _lastAppearanceSignature = AppearanceSignature(appearance);
        }

        // A new tags editor is built on every Apply, outside the suppressed block. It replaces any
        // panel from an earlier board.
        _tagsEditor = new ManageTagsDialog(_projectRoot, _projectId);
        _tagsHost.Content = _tagsEditor.BuildIntegratedPanel();
        // Tag visibility is set here only. It stays hidden unless at least one of the two tag
        // features is on.
        _tagsTab.IsVisible = features.ShowTagFilters || features.ShowTagsOnCards;
    }

    public void NotifyBoardDataChanged()
    {
        _tagsEditor?.NotifyBoardDataChanged();
    }

    /// <summary>
    /// Refreshes the tags editor each time the flyout is attached to the visual tree. Before the
    /// first Apply there is no editor, so nothing happens.
    /// </summary>
    private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        _tagsEditor?.NotifyBoardDataChanged();
    }

    /// <summary>
    /// Every editable control queues a persist. Handlers that also update the UI, such as opacity
    /// text, effort details or shared-look visibility, do that before queuing.
    /// </summary>
    private void HookPersistChanges()
    {
        _specDocumentsDirectoryBox.TextChanged += (_, _) => QueuePersist();
        _summaryDisplayLengthBox.ValueChanged += (_, _) => QueuePersist();
        _columnOpacitySlider.ValueChanged += OnColumnOpacityChanged;
        _wallpaperModeBox.SelectionChanged += (_, _) => QueuePersist();
        _themeModeBox.SelectionChanged += (_, _) => QueuePersist();
        _useNumbersSwitch.IsCheckedChanged += (_, _) => QueuePersist();
        _showTagFiltersSwitch.IsCheckedChanged += OnShowTagsChanged;
        _showTagsOnCardsSwitch.IsCheckedChanged += OnShowTagsChanged;
        _showAttachmentCountSwitch.IsCheckedChanged += (_, _) => QueuePersist();
        _useSpecsSwitch.IsCheckedChanged += OnFeaturesPersist;
        _useCardArchiveSwitch.IsCheckedChanged += OnFeaturesPersist;
        _useColumnHeaderCardOpsSwitch.IsCheckedChanged += (_, _) => QueuePersist();
        _showStageCardCountsSwitch.IsCheckedChanged += (_, _) => QueuePersist();
        _showBucketCardCountsSwitch.IsCheckedChanged += (_, _) => QueuePersist();
        _stageTitleOnOwnRowSwitch.IsCheckedChanged += (_, _) => QueuePersist();
        _centerStageTitlesSwitch.IsCheckedChanged += (_, _) => QueuePersist();
        _useEffortSwitch.IsCheckedChanged += OnUseEffortPersist;
        _allowMcpEffortWritesSwitch.IsCheckedChanged += (_, _) => QueuePersist();
        _hideEmptyEffortBubblesSwitch.IsCheckedChanged += OnFeaturesPersist;
        _showRemainingEffortSwitch.IsCheckedChanged += (_, _) => QueuePersist();
        _showSpentEffortSwitch.IsCheckedChanged += (_, _) => QueuePersist();
        _effortSuffixBox.TextChanged += (_, _) => QueuePersist();
        _useSharedLookSwitch.IsCheckedChanged += OnUseSharedLookChanged;
    }

    private static BoardColorPair ReadColorPair(BoardColorSection section)
    {
        // Each color is normalized separately. An unusable text color falls back to
        // Fallback(true), and an unusable background falls back to Fallback(false).
        var preview = section.Preview;
        return new BoardColorPair(
            AppearanceService.Normalize(preview.Text, DodaluThemeColors.Fallback(true)),
            AppearanceService.Normalize(preview.Background, DodaluThemeColors.Fallback(false)));
    }

    private void OnColumnOpacityChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Shows the slider as a whole percent, for example 42.6 gives "43%". Math.Round uses
        // banker's rounding, so 42.5 gives "42%" and 43.5 gives "44%".
        _columnOpacityValueText.Text = $"{(int)Math.Round(_columnOpacitySlider.Value)}%";
        QueuePersist();
    }

    private static int ThemeIndex(string mode)
    {
        // Trimmed and case-insensitive, so " Dark " selects index 2 and "LIGHT" selects 1. Any
        // other value, including an empty string, maps to index 0.
        return mode.Trim().ToLowerInvariant() switch
        {
            "light" => 1,
            "dark" => 2,
            _ => 0,
        };
    }

    private void UpdateEffortTrackingGroup()
    {
        _effortTrackingDetails.IsVisible = _useEffortSwitch.IsChecked == true;
    }

    /// <summary>
    /// The details panel follows the switch immediately, before the debounced persist.
    /// </summary>
    private void OnUseEffortPersist(object? sender, RoutedEventArgs e)
    {
        UpdateEffortTrackingGroup();
        QueuePersist();
    }

    private void OnFeaturesPersist(object? sender, RoutedEventArgs e) => QueuePersist();

    /// <summary>
    /// Unlike the other switches, the two tag switches mark the queued persist as a feature change.
    /// </summary>
    private void OnShowTagsChanged(object? sender, RoutedEventArgs e) => QueuePersist(featuresChanged: true);

    /// <summary>
    /// Visibility is updated even while loading, so the panel matches the loaded value. The
    /// callback runs only for user changes.
    /// </summary>
    private void OnUseSharedLookChanged(object? sender, RoutedEventArgs e)
    {
        ApplySharedLookVisibility();
        if (_suppressPersist)
            return;

        // The returned task is discarded, so this handler does not wait for the change to finish.
        _ = _useSharedLookChangedAsync(_useSharedLookSwitch.IsChecked == true);
    }
#endif
}
