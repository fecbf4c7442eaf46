/*
 * Holds the control references and mutable state shared by the other parts of the
 * NewBoardWizardDialog window. The readonly fields cover the title, the step timeline, the footer,
 * each step panel, the destination choices and the settings switches; C# lets them be assigned
 * only in a field initializer or a constructor of this class. The remaining fields can change
 * later, and include the current step, the furthest step reached, the chosen folder path, two
 * flags, two preview counters, imported data and the final result.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using VelmeRex.Dodalu.App.Services;
namespace VelmeRex.Dodalu.App.Views;
/// <summary>
/// Modern full-page dialog for building a new board: destination, name, styled structure preview,
/// wallpaper look, and settings — one step at a time (progressive disclosure).
/// </summary>
public sealed partial class NewBoardWizardDialog : Window
{
    /// <summary>
    /// Because these control fields are readonly, each keeps the same control instance for the
    /// window's lifetime once construction finishes.
    /// </summary>
    readonly Border _dialogRoot;
    readonly Border _titleBar;
    readonly Border _timelineBar;
    readonly Border _footerBar;
    readonly TextBlock _titleText;
    readonly TextBlock _subtitleText;
    readonly Grid _timelineHost;
    readonly StackPanel _stepDestination;
    readonly StackPanel _stepName;
    readonly Grid _stepStructure;
    readonly Grid _stepLook;
    readonly Grid _stepSettings;
    readonly Border _stagesGroup;
    readonly Border _cardsGroup;
    readonly Border _effortTrackingGroup;
    readonly StackPanel _effortTrackingDetails;
    readonly RadioButton _destQuick;
    readonly RadioButton _destNewFolder;
    readonly RadioButton _destExistingFolder;
    readonly RadioButton _destTrelloImport;
    readonly StackPanel _trelloImportPanel;
    readonly Button _trelloChooseFileButton;
    readonly TextBlock _trelloImportPathText;
    readonly TextBlock _trelloImportSummaryText;
    readonly TextBlock _folderPathText;
    readonly TextBox _nameBox;
    readonly StackPanel _newProjectPathPanel;
    readonly TextBox _projectFolderPathBox;
    readonly Button _projectFolderBrowseButton;
    readonly TextBlock _setDefaultProjectPathLink;
    readonly ListBox _structureList;
    readonly StackPanel _structurePreviewHost;
    readonly Border _structurePreviewChrome;
    readonly ListBox _lookList;
    readonly Border _lookPreviewHost;
    readonly Border _lookPreviewChrome;
    readonly TextBlock _recommendedLookHint;
    readonly ToggleSwitch _stageTitleOnOwnRowSwitch;
    readonly ToggleSwitch _centerStageTitlesSwitch;
    readonly ToggleSwitch _showStageCardCountsSwitch;
    readonly ToggleSwitch _showBucketCardCountsSwitch;
    readonly ToggleSwitch _showTagFiltersSwitch;
    readonly ToggleSwitch _useColumnHeaderCardOpsSwitch;
    readonly ToggleSwitch _useNumbersSwitch;
    readonly ToggleSwitch _showTagsOnCardsSwitch;
    readonly ToggleSwitch _showAttachmentCountSwitch;
    readonly ToggleSwitch _useSpecsSwitch;
    readonly ToggleSwitch _useCardArchiveSwitch;
    readonly ToggleSwitch _useEffortSwitch;
    readonly ToggleSwitch _hideEmptyEffortBubblesSwitch;
    readonly ToggleSwitch _showRemainingEffortSwitch;
    readonly ToggleSwitch _showSpentEffortSwitch;
    readonly ToggleSwitch _allowMcpEffortWritesSwitch;
    readonly Button _backButton;
    readonly Button _nextButton;
    readonly Button _cancelButton;
    readonly ScrollViewer _contentScroll;
    readonly ScrollViewer _settingsScroll;
    /// <summary>
    /// Unlike the controls above, this field is not readonly, so it may be replaced after
    /// construction.
    /// </summary>
    AppOptionsService _appOptions;
    /// <summary>
    /// Keeping the current step apart from the furthest step lets the current step move back while
    /// the furthest step keeps its own value.
    /// </summary>
    Step _step;
    Step _furthestStep;
    string? _folderPath;
    bool _suppressPathUiEvents;
    string? _recommendedLookId;
    bool _settingsHydrated;
    Bitmap? _lookPreviewWallpaper;
    /// <summary>
    /// Both counters start at 0, since int fields default to zero.
    /// </summary>
    int _structurePreviewGeneration;
    int _lookPreviewGeneration;
    /// <summary>
    /// This and the other nullable reference fields start as null.
    /// </summary>
    Core.TrelloBoardImportResult? _trelloImportResult;
    string? _trelloImportPath;
    NewBoardWizardResult? _result;
}
