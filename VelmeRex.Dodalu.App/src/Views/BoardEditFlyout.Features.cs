/*
 * Builds and wires the board settings flyout, which edits feature toggles, board preferences,
 * theme and wallpaper appearance, shared-look and folder actions, and an optional tags editor. The
 * constructor stores the host's callbacks, finds the named controls, fills them from the passed
 * values while _suppressPersist is raised, and only then attaches change handlers. Feature toggles
 * go through OnFeaturesChangedAsync, which sends the whole set to the host and reverts every
 * switch if it is refused. Text and number preferences go through PersistPreferencesAsync, which
 * normalizes them, writes them back and sends an update request through the mediator. Failing host
 * callbacks are shown as a message dialog when an owner window can be found.
 */
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class BoardEditFlyout : UserControl
{
    /// <summary>
    /// Color editor entries kept by the flyout's color sections.
    /// </summary>
    private readonly List<ColorField> _colorFields = [];
    /// <summary>
    /// Last feature set the host accepted; OnFeaturesChangedAsync resets the switches to it when a
    /// change is refused.
    /// </summary>
    private BoardFeatures _lastAcceptedFeatures = BoardFeatures.CreateDefault();
    /// <summary>
    /// Trimmed effort suffix, empty when none was given; PersistPreferencesAsync updates it after
    /// each save.
    /// </summary>
    private string _effortSuffix = "";
    /// <summary>
    /// Semaphore with one slot, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _persistGate = new(1, 1);
    /// <summary>
    /// Keys compare without regard to case, so two names that differ only in case find the same
    /// button.
    /// </summary>
    private readonly Dictionary<string, Button> _thumbBorders = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Button> _actionThumbs = [];

    /// <summary>
    /// Takes the host's state and callbacks; the optional callbacks left null make their handlers
    /// return early, and a null persistTagsAsync leaves the tags tab empty.
    /// </summary>
    public BoardEditFlyout(
        string projectRoot,
        string projectId,
        IMediator mediator,
        BoardWallpaperService wallpapers,
        WallpaperHistoryService wallpaperHistory,
        BoardAppearance appearance,
        BoardFeatures features,
        string themeMode,
        Func<BoardAppearance, string, Task> previewAsync,
        Func<string, Task> themeChangedAsync,
        Func<BoardFeatures, Task<bool>> featuresChangedAsync,
        string? specDocumentsDirectory = null,
        int? summaryDisplayLength = null,
        Func<Task>? preferencesChangedAsync = null,
        bool useSharedLook = false,
        Func<bool, Task>? useSharedLookChangedAsync = null,
        bool showSharedLook = false,
        Func<Task>? moveToFolderAsync = null,
        bool showMoveToFolder = false,
        string? effortSuffix = null,
        Func<Control, Task>? saveAsTemplateAsync = null,
        Func<Control, Task>? loadLookPresetAsync = null,
        IReadOnlyList<TagDefinition>? tags = null,
        IReadOnlyDictionary<string, int>? tagUsageById = null,
        Func<IReadOnlyList<TagDefinition>, Task>? persistTagsAsync = null)
    {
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
        _moveToFolderAsync = moveToFolderAsync;
        _saveAsTemplateAsync = saveAsTemplateAsync;
        _loadLookPresetAsync = loadLookPresetAsync;
        _showSharedLook = showSharedLook;
        _showMoveToFolder = showMoveToFolder;
        // A null suffix becomes an empty string, so later code never sees null here.
        _effortSuffix = effortSuffix?.Trim() ?? "";
        // Loads the XAML first; the FindControl lookups below depend on it.
        InitializeComponent();

        // The null-forgiving lookups assume each named control exists in the XAML; a missing name
        // surfaces later as a NullReferenceException.
        _rootBorder = this.FindControl<Border>("RootBorder")!;
        _boardEditTabs = this.FindControl<TabControl>("BoardEditTabs")!;
        _tagsTab = this.FindControl<TabItem>("TagsTab")!;
        _tagsHost = this.FindControl<ContentControl>("TagsHost")!;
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
        _specDocumentsDirectoryBox = this.FindControl<TextBox>("SpecDocumentsDirectoryBox")!;
        _summaryDisplayLengthBox = this.FindControl<NumericUpDown>("SummaryDisplayLengthBox")!;
        _effortSuffixBox = this.FindControl<TextBox>("EffortSuffixBox")!;
        _useSharedLookSwitch = this.FindControl<ToggleSwitch>("UseSharedLookSwitch")!;
        _sharedLookPanel = this.FindControl<StackPanel>("SharedLookPanel")!;
        _moveToFolderPanel = this.FindControl<StackPanel>("MoveToFolderPanel")!;
        _moveToFolderButton = this.FindControl<Button>("MoveToFolderButton")!;
        _saveAsTemplateButton = this.FindControl<Button>("SaveAsTemplateButton")!;
        _loadLookPresetButton = this.FindControl<Button>("LoadLookPresetButton")!;

        // The flag stays raised while initial values are written, so the guarded handlers treat
        // these writes as loading rather than user edits.
        _suppressPersist = true;

        // A clone is kept, so later changes to the caller's object do not alter the revert target.
        _lastAcceptedFeatures = features.Clone();
        ApplyFeaturesToSwitches(_lastAcceptedFeatures);
        RefreshEffortTrackingDetailsVisibility();

        _specDocumentsDirectoryBox.Text =
            DodaluBoardRules.NormalizeSpecDocumentsDirectory(specDocumentsDirectory);
        // A missing length defaults to 160 before normalization.
        _summaryDisplayLengthBox.Value =
            DodaluBoardRules.NormalizeSummaryDisplayLength(summaryDisplayLength ?? 160);
        _effortSuffixBox.Text = _effortSuffix;

        // Each option pairs the stored mode value with its display label; the items must exist
        // before SelectMode below can pick one.
        foreach (var mode in WallpaperModes.All)
            _wallpaperModeBox.Items.Add(new ModeOption(mode, Capitalize(mode)));

        foreach (var mode in ProjectThemeModes.All)
            _themeModeBox.Items.Add(new ModeOption(mode, ThemeModeLabel(mode)));

        BuildColorSections(appearance);

        _useSharedLookSwitch.IsChecked = useSharedLook;
        _sharedLookPanel.IsVisible = _showSharedLook;
        _moveToFolderPanel.IsVisible = _showMoveToFolder;

        _wallpaperFile = appearance.WallpaperFile;
        SelectMode(_wallpaperModeBox, WallpaperModes.Normalize(appearance.WallpaperMode));
        SelectMode(_themeModeBox, ProjectThemeModes.Normalize(themeMode));
        // The stored opacity is a fraction, shown as a percentage; for example 0.85 becomes 85 on
        // the slider.
        _columnOpacitySlider.Value = Math.Round(
            BoardAppearance.NormalizeColumnOpacity(appearance.ColumnOpacity) * 100d);
        UpdateColumnOpacityLabel();
        // The wallpaper picker starts without being awaited; only its synchronous part is sure to
        // run before the flag is cleared.
        _ = InitializeWallpaperPickerAsync(appearance);

        // Records the appearance as loaded, giving a baseline signature for later comparison.
        _lastAppearanceSignature = BuildAppearanceSignature(BuildAppearance(null, null));
        _suppressPersist = false;

        // Only changes to the slider's Value are handled; other property changes on the slider are
        // ignored.
        _columnOpacitySlider.PropertyChanged += (_, args) =>
        {
            if (args.Property != RangeBase.ValueProperty)
                return;
            UpdateColumnOpacityLabel();
            ScheduleAppearancePersist(false);
        };

        _wallpaperModeBox.SelectionChanged += (_, _) => OnWallpaperModeChanged();
        // Ignored while suppression is raised, so a programmatic selection does not report a theme
        // change.
        _themeModeBox.SelectionChanged += async (_, _) =>
        {
            if (_suppressPersist)
                return;
            var themeMode = SelectedThemeMode();
            await _themeChangedAsync(themeMode);
        };

        // Every feature switch shares one handler, so any single toggle sends the full feature
        // set.
        void WireFeatureSwitch(ToggleSwitch box)
        {
            box.IsCheckedChanged += async (_, _) => await OnFeaturesChangedAsync();
        }

        WireFeatureSwitch(_useNumbersSwitch);
        WireFeatureSwitch(_showTagFiltersSwitch);
        WireFeatureSwitch(_showTagsOnCardsSwitch);
        WireFeatureSwitch(_showAttachmentCountSwitch);
        WireFeatureSwitch(_useSpecsSwitch);
        WireFeatureSwitch(_useCardArchiveSwitch);
        WireFeatureSwitch(_useColumnHeaderCardOpsSwitch);
        WireFeatureSwitch(_showStageCardCountsSwitch);
        WireFeatureSwitch(_showBucketCardCountsSwitch);
        WireFeatureSwitch(_stageTitleOnOwnRowSwitch);
        WireFeatureSwitch(_centerStageTitlesSwitch);
        WireFeatureSwitch(_useEffortSwitch);
        WireFeatureSwitch(_allowMcpEffortWritesSwitch);
        WireFeatureSwitch(_hideEmptyEffortBubblesSwitch);
        WireFeatureSwitch(_showRemainingEffortSwitch);
        WireFeatureSwitch(_showSpentEffortSwitch);

        // A second handler on the effort switch shows or hides its details right away, before the
        // host replies; it is not gated by the suppression flag.
        _useEffortSwitch.IsCheckedChanged += (_, _) => RefreshEffortTrackingDetailsVisibility();

        // Applies the shared-look choice through the host; if that throws, the switch is put back
        // and the error is shown.
        _useSharedLookSwitch.IsCheckedChanged += async (_, _) =>
        {
            if (_suppressPersist || _useSharedLookChangedAsync is null)
                return;

            var desired = _useSharedLookSwitch.IsChecked == true;
            try
            {
                await _useSharedLookChangedAsync(desired);
            }
            catch (Exception ex)
            {
                // Programmatic IsChecked flip must not re-fire the handler.
                _suppressPersist = true;
                _useSharedLookSwitch.IsChecked = !desired;
                _suppressPersist = false;
                // With no owner window the error is not shown anywhere.
                var window = ResolveOwnerWindow();
                if (window is not null)
                    await ConfirmDialog.ShowMessageAsync(
                        window,
                        desired ? "Could not share UI preferences" : "Could not unshare UI preferences",
                        ex.Message);
            }
        };

        // Moving the board is left to the host; any exception becomes a message dialog.
        _moveToFolderButton.Click += async (_, _) =>
        {
            if (_moveToFolderAsync is null)
                return;
            try
            {
                await _moveToFolderAsync();
            }
            catch (Exception ex)
            {
                var window = ResolveOwnerWindow();
                if (window is not null)
                    await ConfirmDialog.ShowMessageAsync(window, "Could not move board", ex.Message);
            }
        };

        _saveAsTemplateButton.Click += async (_, _) =>
        {
            if (_saveAsTemplateAsync is null)
                return;
            try
            {
                // FlushAsync is awaited first, so the template callback starts only after it
                // finishes; a failure in either ends in the same dialog.
                await FlushAsync();
                await _saveAsTemplateAsync(_saveAsTemplateButton);
            }
            catch (Exception ex)
            {
                var window = ResolveOwnerWindow();
                if (window is not null)
                    await ConfirmDialog.ShowMessageAsync(window, "Could not save template", ex.Message);
            }
        };

        _loadLookPresetButton.Click += async (_, _) =>
        {
            if (_loadLookPresetAsync is null)
                return;
            try
            {
                // Same order as the template button: flush, then hand the button to the host
                // callback, for example as an anchor.
                await FlushAsync();
                await _loadLookPresetAsync(_loadLookPresetButton);
            }
            catch (Exception ex)
            {
                var window = ResolveOwnerWindow();
                if (window is not null)
                    await ConfirmDialog.ShowMessageAsync(window, "Could not load look preset", ex.Message);
            }
        };

        // Both losing focus and pressing Enter save the folder, so one edit can be saved twice;
        // each save sends the same normalized values.
        _specDocumentsDirectoryBox.LostFocus += async (_, _) => await PersistPreferencesAsync();
        _specDocumentsDirectoryBox.KeyDown += async (_, args) =>
        {
            if (args.Key == Key.Enter)
            {
                await PersistPreferencesAsync();
                // Marking Enter handled keeps the key from reaching other handlers after the save.
                args.Handled = true;
            }
        };

        _effortSuffixBox.LostFocus += async (_, _) => await PersistPreferencesAsync();
        _effortSuffixBox.KeyDown += async (_, args) =>
        {
            if (args.Key == Key.Enter)
            {
                await PersistPreferencesAsync();
                args.Handled = true;
            }
        };

        // Every value change saves at once; the write-back inside PersistPreferencesAsync runs
        // under suppression and so does not start another save.
        _summaryDisplayLengthBox.ValueChanged += async (_, _) => await PersistPreferencesAsync();

        // A theme variant change refreshes the brushes, thumbnail selection chrome and the system
        // option label together.
        ActualThemeVariantChanged += (_, _) =>
        {
            OnThemeVariantChanged();
            ApplyThemeBrushes();
            RefreshThumbSelectionChrome();
            RefreshSystemThemeOptionLabel();
        };

        var platform = Application.Current?.PlatformSettings;
        if (platform is not null)
        {
            // An OS color change can alter what the system option label shows, so only the label
            // is refreshed here.
            platform.ColorValuesChanged += (_, _) =>
            {
                RefreshSystemThemeOptionLabel();
            };
        }

        // The tags editor exists only when the host can persist tags; a null tag list becomes an
        // empty one.
        if (persistTagsAsync is not null)
        {
            _tagsEditor = ManageTagsDialog.CreateEmbedded(
                tags ?? [],
                tagUsageById,
                persistTagsAsync);
            _tagsHost.Content = _tagsEditor;
        }
        // Brushes are applied once at the end, after all content, including the tags editor, is in
        // place.
        ApplyThemeBrushes();
    }

    /// <summary>
    /// Brings the tags tab forward; its content is empty when no tag persistence callback was
    /// given.
    /// </summary>
    public void SelectTagsTab() => _boardEditTabs.SelectedItem = _tagsTab;

    /// <summary>
    /// Sends the whole switch state to the host; a true result becomes the new accepted state,
    /// false puts every switch back.
    /// </summary>
    private async Task OnFeaturesChangedAsync()
    {
        // Skips the writes made while reverting or loading, which would otherwise send the old
        // state back to the host.
        if (_suppressPersist) return;
        var desired = BuildFeatures();
        if (await _featuresChangedAsync(desired))
        {
            _lastAcceptedFeatures = desired.Clone();
            RefreshEffortTrackingDetailsVisibility();
            return;
        }

        // Persistence rejected: revert every toggle to the last accepted state.
        _suppressPersist = true;
        // These writes raise IsCheckedChanged again; the raised flag makes those calls return at
        // once.
        ApplyFeaturesToSwitches(_lastAcceptedFeatures);
        RefreshEffortTrackingDetailsVisibility();
        _suppressPersist = false;
    }

    /// <summary>
    /// An indeterminate (null) switch counts as off, so the details are hidden.
    /// </summary>
    private void RefreshEffortTrackingDetailsVisibility() =>
        _effortTrackingDetails.IsVisible = _useEffortSwitch.IsChecked == true;

    /// <summary>
    /// Normalizes the three preference fields, writes the normalized values back into the boxes,
    /// then sends them to the mediator and notifies the host.
    /// </summary>
    private async Task PersistPreferencesAsync()
    {
        if (_suppressPersist) return;

        var specDir = DodaluBoardRules.NormalizeSpecDocumentsDirectory(_specDocumentsDirectoryBox.Text);
        // A null box value falls back to 160; the decimal is truncated by the cast, so 200.7
        // becomes 200 before normalization.
        var summaryLen = DodaluBoardRules.NormalizeSummaryDisplayLength(
            (int)(_summaryDisplayLengthBox.Value ?? 160));
        var effortSuffix = _effortSuffixBox.Text?.Trim() ?? "";

        // Writing back the normalized values would trigger ValueChanged and other saves, so
        // suppression is raised around the writes.
        _suppressPersist = true;
        _specDocumentsDirectoryBox.Text = specDir;
        _summaryDisplayLengthBox.Value = summaryLen;
        _effortSuffixBox.Text = effortSuffix;
        _effortSuffix = effortSuffix;
        _suppressPersist = false;

        // The request is sent only after the boxes show the values being saved; the host is
        // notified after the request completes.
        await _mediator.Send(new UpdateBoardPreferencesRequest(
            _projectRoot, specDir, summaryLen, effortSuffix));

        if (_preferencesChangedAsync is not null)
            await _preferencesChangedAsync();
    }

    /// <summary>
    /// Copies each feature flag onto its switch; every write can raise IsCheckedChanged, so callers
    /// raise _suppressPersist around this method.
    /// </summary>
    private void ApplyFeaturesToSwitches(BoardFeatures features)
    {
        _useNumbersSwitch.IsChecked = features.UsesNumbers;
        _showTagFiltersSwitch.IsChecked = features.ShowsTagFilters;
        _showTagsOnCardsSwitch.IsChecked = features.ShowsTagsOnCards;
        _showAttachmentCountSwitch.IsChecked = features.ShowsAttachmentCount;
        _useSpecsSwitch.IsChecked = features.UsesSpecs;
        _useCardArchiveSwitch.IsChecked = features.UsesCardArchive;
        _useColumnHeaderCardOpsSwitch.IsChecked = features.UsesColumnHeaderCardOps;
        _showStageCardCountsSwitch.IsChecked = features.ShowsStageCardCounts;
        _showBucketCardCountsSwitch.IsChecked = features.ShowsBucketCardCounts;
        _stageTitleOnOwnRowSwitch.IsChecked = features.PutsStageTitleOnOwnRow;
        _centerStageTitlesSwitch.IsChecked = features.CentersStageTitles;
        _useEffortSwitch.IsChecked = features.UsesEffort;
        _allowMcpEffortWritesSwitch.IsChecked = features.AllowsMcpEffortWrites;
        _hideEmptyEffortBubblesSwitch.IsChecked = features.HidesEmptyEffortBubbles;
        _showRemainingEffortSwitch.IsChecked = features.ShowsRemainingEffort;
        _showSpentEffortSwitch.IsChecked = features.ShowsSpentEffort;
    }

    /// <summary>
    /// Reads every switch into a new feature object; a null IsChecked counts as false.
    /// </summary>
    private BoardFeatures BuildFeatures() => new()
    {
        UseNumbers = _useNumbersSwitch.IsChecked == true,
        ShowTagFilters = _showTagFiltersSwitch.IsChecked == true,
        ShowTagsOnCards = _showTagsOnCardsSwitch.IsChecked == true,
        ShowAttachmentCount = _showAttachmentCountSwitch.IsChecked == true,
        UseSpecs = _useSpecsSwitch.IsChecked == true,
        UseCardArchive = _useCardArchiveSwitch.IsChecked == true,
        UseColumnHeaderCardOps = _useColumnHeaderCardOpsSwitch.IsChecked == true,
        ShowStageCardCounts = _showStageCardCountsSwitch.IsChecked == true,
        ShowBucketCardCounts = _showBucketCardCountsSwitch.IsChecked == true,
        StageTitleOnOwnRow = _stageTitleOnOwnRowSwitch.IsChecked == true,
        CenterStageTitles = _centerStageTitlesSwitch.IsChecked == true,
        UseEffort = _useEffortSwitch.IsChecked == true,
        AllowMcpEffortWrites = _allowMcpEffortWritesSwitch.IsChecked == true,
        HideEmptyEffortBubbles = _hideEmptyEffortBubblesSwitch.IsChecked == true,
        ShowRemainingEffort = _showRemainingEffortSwitch.IsChecked == true,
        ShowSpentEffort = _showSpentEffortSwitch.IsChecked == true,
    };

    /// <summary>
    /// Loads the XAML for this control; the constructor calls it before looking up any named
    /// control.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
