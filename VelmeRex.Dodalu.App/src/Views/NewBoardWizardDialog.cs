/*
 * Runs a multi-step wizard window that collects what a new board needs: a destination, a name, a
 * structure template, a look template and board settings. The constructor resolves the named XAML
 * controls, builds a clickable step timeline and wires control events to methods that resync
 * visibility, previews and button labels. ShowAsync is the entry point: it loads app options and
 * the saved default project path, preselects a destination, lists templates and fills the
 * structure and look lists before showing the dialog over its owner. A chosen structure sets a
 * recommended look, which is applied to the look list once the wizard is at the Look step or
 * later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class NewBoardWizardDialog : Window
{
    private readonly BoardTemplateStore _templates = new();
    private readonly BoardWallpaperService _wallpapers = new();
    /// <summary>
    /// Keyed with case-insensitive ordinal comparison, so keys that differ only in letter case
    /// share one cached entry.
    /// </summary>
    private readonly Dictionary<string, DodaluContent> _structureCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DodaluLook> _lookCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds one node per TimelineSteps entry, in the same order. BuildTimeline clears and refills
    /// it.
    /// </summary>
    private readonly List<TimelineNode> _timelineNodes = new();
    /// <summary>
    /// Both paths start at the OS default, and ShowAsync replaces them with the saved default.
    /// _projectsRoot then follows the folder the user picks, while _defaultProjectPath keeps the
    /// saved value. The set-default link compares the two.
    /// </summary>
    private string _defaultProjectPath = AppOptionsService.ResolveOsDefaultProjectPath();
    private string _projectsRoot = AppOptionsService.ResolveOsDefaultProjectPath();
    /// <summary>
    /// Stays empty until ShowAsync loads the templates, so list population only has data after
    /// that.
    /// </summary>
    private IReadOnlyList<BoardTemplateInfo> _allTemplates = Array.Empty<BoardTemplateInfo>();

    public NewBoardWizardDialog()
    {
        InitializeComponent();
        // The null-forgiving operator only silences the compiler. If a control name is missing
        // from the XAML, the field is null and fails with a NullReferenceException at its first
        // use.
        _dialogRoot = this.FindControl<Border>("DialogRoot")!;
        _titleBar = this.FindControl<Border>("TitleBar")!;
        _timelineBar = this.FindControl<Border>("TimelineBar")!;
        _footerBar = this.FindControl<Border>("FooterBar")!;
        _titleText = this.FindControl<TextBlock>("TitleText")!;
        _subtitleText = this.FindControl<TextBlock>("SubtitleText")!;
        _timelineHost = this.FindControl<Grid>("TimelineHost")!;
        _stepDestination = this.FindControl<StackPanel>("StepDestination")!;
        _stepName = this.FindControl<StackPanel>("StepName")!;
        _stepStructure = this.FindControl<Grid>("StepStructure")!;
        _stepLook = this.FindControl<Grid>("StepLook")!;
        _stepSettings = this.FindControl<Grid>("StepSettings")!;
        _stagesGroup = this.FindControl<Border>("StagesGroup")!;
        _cardsGroup = this.FindControl<Border>("CardsGroup")!;
        _effortTrackingGroup = this.FindControl<Border>("EffortTrackingGroup")!;
        _effortTrackingDetails = this.FindControl<StackPanel>("EffortTrackingDetails")!;
        _destQuick = this.FindControl<RadioButton>("DestQuick")!;
        _destNewFolder = this.FindControl<RadioButton>("DestNewFolder")!;
        _destExistingFolder = this.FindControl<RadioButton>("DestExistingFolder")!;
        _destTrelloImport = this.FindControl<RadioButton>("DestTrelloImport")!;
        _trelloImportPanel = this.FindControl<StackPanel>("TrelloImportPanel")!;
        _trelloChooseFileButton = this.FindControl<Button>("TrelloChooseFileButton")!;
        _trelloImportPathText = this.FindControl<TextBlock>("TrelloImportPathText")!;
        _trelloImportSummaryText = this.FindControl<TextBlock>("TrelloImportSummaryText")!;
        _folderPathText = this.FindControl<TextBlock>("FolderPathText")!;
        _nameBox = this.FindControl<TextBox>("NameBox")!;
        _newProjectPathPanel = this.FindControl<StackPanel>("NewProjectPathPanel")!;
        _projectFolderPathBox = this.FindControl<TextBox>("ProjectFolderPathBox")!;
        _projectFolderBrowseButton = this.FindControl<Button>("ProjectFolderBrowseButton")!;
        _setDefaultProjectPathLink = this.FindControl<TextBlock>("SetDefaultProjectPathLink")!;
        _structureList = this.FindControl<ListBox>("StructureList")!;
        _structurePreviewHost = this.FindControl<StackPanel>("StructurePreviewHost")!;
        _structurePreviewChrome = this.FindControl<Border>("StructurePreviewChrome")!;
        _lookList = this.FindControl<ListBox>("LookList")!;
        _lookPreviewHost = this.FindControl<Border>("LookPreviewHost")!;
        _lookPreviewChrome = this.FindControl<Border>("LookPreviewChrome")!;
        _recommendedLookHint = this.FindControl<TextBlock>("RecommendedLookHint")!;
        _stageTitleOnOwnRowSwitch = this.FindControl<ToggleSwitch>("StageTitleOnOwnRowSwitch")!;
        _centerStageTitlesSwitch = this.FindControl<ToggleSwitch>("CenterStageTitlesSwitch")!;
        _showStageCardCountsSwitch = this.FindControl<ToggleSwitch>("ShowStageCardCountsSwitch")!;
        _showBucketCardCountsSwitch = this.FindControl<ToggleSwitch>("ShowBucketCardCountsSwitch")!;
        _showTagFiltersSwitch = this.FindControl<ToggleSwitch>("ShowTagFiltersSwitch")!;
        _useColumnHeaderCardOpsSwitch = this.FindControl<ToggleSwitch>("UseColumnHeaderCardOpsSwitch")!;
        _useNumbersSwitch = this.FindControl<ToggleSwitch>("UseNumbersSwitch")!;
        _showTagsOnCardsSwitch = this.FindControl<ToggleSwitch>("ShowTagsOnCardsSwitch")!;
        _showAttachmentCountSwitch = this.FindControl<ToggleSwitch>("ShowAttachmentCountSwitch")!;
        _useSpecsSwitch = this.FindControl<ToggleSwitch>("UseSpecsSwitch")!;
        _useCardArchiveSwitch = this.FindControl<ToggleSwitch>("UseCardArchiveSwitch")!;
        _useEffortSwitch = this.FindControl<ToggleSwitch>("UseEffortSwitch")!;
        _hideEmptyEffortBubblesSwitch = this.FindControl<ToggleSwitch>("HideEmptyEffortBubblesSwitch")!;
        _showRemainingEffortSwitch = this.FindControl<ToggleSwitch>("ShowRemainingEffortSwitch")!;
        _showSpentEffortSwitch = this.FindControl<ToggleSwitch>("ShowSpentEffortSwitch")!;
        _allowMcpEffortWritesSwitch = this.FindControl<ToggleSwitch>("AllowMcpEffortWritesSwitch")!;
        _backButton = this.FindControl<Button>("BackButton")!;
        _nextButton = this.FindControl<Button>("NextButton")!;
        _cancelButton = this.FindControl<Button>("CancelButton")!;
        _contentScroll = this.FindControl<ScrollViewer>("ContentScroll")!;
        _settingsScroll = this.FindControl<ScrollViewer>("SettingsScroll")!;

        BuildTimeline();
        // All four destination radios share one resync. Switching options may raise the event for
        // both the unchecked and the checked button, which is harmless because the method
        // recomputes the UI from the current state each time.
        _destQuick.IsCheckedChanged += (_, _) => SyncDestinationModeUi();
        _destNewFolder.IsCheckedChanged += (_, _) => SyncDestinationModeUi();
        _destExistingFolder.IsCheckedChanged += (_, _) => SyncDestinationModeUi();
        _destTrelloImport.IsCheckedChanged += (_, _) => SyncDestinationModeUi();
        // The recommended look is updated before the preview is awaited, so the look list reflects
        // the new structure even while the preview is still loading.
        _structureList.SelectionChanged += async (_, _) =>
        {
            UpdateRecommendedLook();
            await RefreshStructurePreviewAsync();
        };
        _trelloChooseFileButton.Click += async (_, _) => await ChooseTrelloJsonAsync();
        _lookList.SelectionChanged += async (_, _) => await RefreshLookPreviewAsync();
        _useEffortSwitch.IsCheckedChanged += (_, _) => RefreshEffortTrackingDetailsVisibility();
        // Name edits only recompute the generated folder path in new-folder mode. Other modes do
        // not show that path.
        _nameBox.TextChanged += (_, _) =>
        {
            if (_destNewFolder.IsChecked == true)
            {
                RefreshNewProjectFolderPath();
            }
        };
        _projectFolderPathBox.TextChanged += (_, _) =>
        {
            // While _suppressPathUiEvents is set, or outside new-folder mode, edits in the path
            // box are not pushed back into _projectsRoot.
            if (_suppressPathUiEvents || _destNewFolder.IsChecked != true)
            {
                return;
            }

            TrySyncProjectsRootFromPathBox();
            RefreshSetDefaultProjectPathLink();
        };
        _projectFolderBrowseButton.Click += async (_, _) => await BrowseProjectsRootAsync();
        _setDefaultProjectPathLink.PointerPressed += async (_, args) =>
        {
            // Only a left-button press acts on the link.
            if (!args.GetCurrentPoint(_setDefaultProjectPathLink).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // Does nothing when options were never loaded (the dialog was built without
            // ShowAsync), when no root is chosen, or when the root already equals the saved
            // default. In those cases the event stays unhandled.
            if (_appOptions is null ||
                string.IsNullOrWhiteSpace(_projectsRoot) ||
                PathsEqual(_projectsRoot, _defaultProjectPath))
            {
                return;
            }

            args.Handled = true;
            await _appOptions.SetDefaultProjectPathAsync(_projectsRoot);
            // The local copy is updated after saving, so the following refresh compares against
            // the new default.
            _defaultProjectPath = _projectsRoot;
            RefreshSetDefaultProjectPathLink();
        };
        _backButton.Click += (_, _) => GoBack();
        _nextButton.Click += async (_, _) => await GoNextAsync();
        _cancelButton.Click += (_, _) =>
        {
            // Clears the result before closing so that cancelling keeps no board result.
            _result = null;
            Close();
        };
        ActualThemeVariantChanged += (_, _) =>
        {
            ApplyTheme();
            RefreshTimelineVisuals();
            RefreshSetDefaultProjectPathLink();
            // Only the Look step shows a wallpaper preview, so only that step needs a redraw for
            // the new theme. The call is not awaited.
            if (_step == Step.Look) RefreshLookPreviewAsync();
        };
        ApplyTheme();
        RefreshEffortTrackingDetailsVisibility();
        ShowStep(Step.Destination);
        // Releases the look preview wallpaper however the window closes.
        Closed += (_, _) => DisposeLookPreviewWallpaper();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    public static async Task<NewBoardWizardResult> ShowAsync(
        Window owner,
        Control launcher,
        NewBoardWizardDestination? initialDestination = null)
    {
        var dialog = new NewBoardWizardDialog();
        // Options must be set before the default path is read. The set-default link also relies on
        // this field being non-null.
        dialog._appOptions = App.Services.GetRequiredService<AppOptionsService>();
        await dialog._appOptions.EnsureLoadedAsync();
        dialog._defaultProjectPath = await dialog._appOptions.GetDefaultProjectPathAsync();
        dialog._projectsRoot = dialog._defaultProjectPath;

        // A null initialDestination, or any value not listed here, leaves the radio buttons in the
        // state the XAML gives them.
        switch (initialDestination)
        {
            case NewBoardWizardDestination.Quick:
                dialog._destQuick.IsChecked = true;
                break;
            case NewBoardWizardDestination.NewFolder:
                dialog._destNewFolder.IsChecked = true;
                break;
            case NewBoardWizardDestination.ExistingFolder:
                dialog._destExistingFolder.IsChecked = true;
                break;
        }

        // Templates are loaded before either list is filled, because both lists read
        // _allTemplates.
        dialog._allTemplates = await dialog._templates.ListAsync();
        dialog.PopulateStructureList();
        // No recommendation is passed yet. The structure selection made just above re-runs the
        // look list population only once the wizard reaches the Look step.
        dialog.PopulateLookList(null);
        // Called explicitly because setting IsChecked to a value it already has raises no change
        // event. This way the panels match the preselected destination in every case.
        dialog.SyncDestinationModeUi();
        return await DialogPlacementHelper.ShowAsync<NewBoardWizardResult>(dialog, owner, DialogPlacementMode.CenterOwner, launcher);
    }

    private void BuildTimeline()
    {
        _timelineNodes.Clear();
        _timelineHost.Children.Clear();
        // Builds one star column per step so every node gets equal width. For example, three steps
        // give the spec "*,*,*".
        _timelineHost.ColumnDefinitions = new ColumnDefinitions(
            string.Join(",", Enumerable.Repeat("*", TimelineSteps.Length)));

        for (var i = 0; i < TimelineSteps.Length; i++)
        {
            var (step, label) = TimelineSteps[i];
            // Step numbers shown to the user are 1-based. The final node gets no connector line.
            var node = CreateTimelineNode(step, label, i + 1, isLast: i == TimelineSteps.Length - 1);
            Grid.SetColumn(node.Root, i);
            _timelineHost.Children.Add(node.Root);
            _timelineNodes.Add(node);
        }
    }

    private TimelineNode CreateTimelineNode(Step step, string label, int number, bool isLast)
    {
        // Tag stores the step so the click handler can read it back.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = step
        };

        // A 26-unit square with a corner radius of 13 (half its size) renders as a circle.
        var numberBorder = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            BorderThickness = new Thickness(1.5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = number.ToString(),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var labelText = new TextBlock
        {
            Text = label,
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };

        var stack = new StackPanel
        {
            Spacing = 0,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { numberBorder, labelText }
        };
        Grid.SetColumn(stack, 0);
        root.Children.Add(stack);

        Rectangle? connector = null;
        if (!isLast)
        {
            connector = new Rectangle
            {
                Height = 2,
                Margin = new Thickness(6, 12, 6, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Opacity = 0.55
            };
            Grid.SetColumn(connector, 1);
            root.Children.Add(connector);
        }

        root.PointerPressed += (_, args) =>
        {
            if (!args.GetCurrentPoint(root).Properties.IsLeftButtonPressed) return;
            if (root.Tag is not Step target) return;
            // Only steps already reached, and not the current one, are clickable. This depends on
            // the Step enum values following wizard order.
            if (target > _furthestStep || target == _step) return;
            args.Handled = true;
            NavigateToStep(target);
        };

        return new TimelineNode(step, root, numberBorder, labelText, connector);
    }

    private void PopulateStructureList()
    {
        _structureList.Items.Clear();
        // Only templates that carry a structure are listed here.
        foreach (var template in _allTemplates.Where(t => t.HasStructure))
        {
            _structureList.Items.Add(new TemplateListItem(template));
        }

        if (_structureList.Items.Count > 0)
        {
            // Setting the index raises SelectionChanged, which refreshes the recommended look and
            // the preview. The explicit call below also covers an empty list, where no selection
            // event fires.
            _structureList.SelectedIndex = 0;
        }

        UpdateRecommendedLook();
    }

    private void SyncDestinationModeUi()
    {
        var trelloImport = _destTrelloImport.IsChecked == true;
        _trelloImportPanel.IsVisible = trelloImport;

        // A Trello import needs no target folder, so any folder path chosen earlier is dropped and
        // its UI is hidden.
        if (trelloImport)
        {
            _folderPath = null;
            _folderPathText.IsVisible = false;
            _folderPathText.Text = "";
            _newProjectPathPanel.IsVisible = false;
        }
        else
        {
            SyncFolderPathVisibility();
        }

        RefreshDestinationNextButton();
    }

    private void RefreshDestinationNextButton()
    {
        // The label is only touched on the Destination step, so labels that other steps set are
        // left alone.
        if (_step != Step.Destination) return;
        _nextButton.Content = _destTrelloImport.IsChecked == true
            ? "Create"
            : "Next";
    }

    private void PopulateLookList(string? recommendedId)
    {
        _lookList.Items.Clear();
        // The "Default look" entry has a null template and is always first. This guarantees the
        // Items[0] fallback below exists.
        _lookList.Items.Add(new TemplateListItem(null, "Default look"));

        var looks = _allTemplates.Where(t => t.HasLook).ToList();
        TemplateListItem? recommendedItem = null;
        foreach (var template in looks)
        {
            // The "(recommended)" suffix needs both a matching id and a template that also carries
            // a structure. The selection below matches on id alone. For example, a recommended id
            // of "Abc" matches a template id of "abc".
            var label = template.HasStructure && string.Equals(template.Id, recommendedId, StringComparison.OrdinalIgnoreCase)
                ? $"{template.Name} (recommended)"
                : template.Name;
            var item = new TemplateListItem(template, label);
            _lookList.Items.Add(item);
            if (string.Equals(template.Id, recommendedId, StringComparison.OrdinalIgnoreCase))
            {
                recommendedItem = item;
            }
        }

        // Selects the recommended entry when one matched, otherwise the default look.
        _lookList.SelectedItem = recommendedItem ?? _lookList.Items[0];
        _recommendedLookHint.Text = recommendedItem is null
            ? "Choose a look template, or keep the default look."
            : "Recommended look comes from the structure template you chose. You can pick a different one.";
    }

    private void UpdateRecommendedLook()
    {
        var structure = SelectedStructure();
        // The structure's own id is the recommendation only when that template also carries a
        // look. A null selection gives null.
        _recommendedLookId = structure is { HasLook: true } ? structure.Id : null;
        // Equivalent to _step >= Step.Look. Repopulating resets the look selection, so before the
        // Look step the list is left as it is.
        if (_step == Step.Look || _step > Step.Look)
        {
            PopulateLookList(_recommendedLookId);
        }
    }
}
