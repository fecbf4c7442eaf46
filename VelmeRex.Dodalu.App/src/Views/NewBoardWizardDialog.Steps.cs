/*
 * Drives the new-board dialog from step to step: choosing a destination, naming the board and its
 * folder, picking structure and look templates, reviewing feature switches, and then closing with
 * a result. GoNextAsync checks the current step and calls ShowStep, which records the furthest
 * step reached; NavigateToStep uses that record so the user can revisit only steps already shown.
 * Destination state lives in shared fields (_folderPath, _projectsRoot and the destination radio
 * buttons), and the Sync and Refresh helpers keep the UI in line with them. The Trello option
 * skips the later steps and closes straight from Destination. The Settings switches are loaded
 * from the chosen templates on the first visit to Settings after leaving Structure, then read back
 * as overrides on Create.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class NewBoardWizardDialog : Window
{
    /// <summary>
    /// The existing-folder path label shows only when that option is checked and a folder has been
    /// picked. The quick option also clears the remembered folder, so an earlier pick is not
    /// carried into a quick board. Ends by syncing the new-project panel so both destination
    /// displays agree.
    /// </summary>
    private void SyncFolderPathVisibility()
    {
        var existing = _destExistingFolder.IsChecked == true;
        _folderPathText.IsVisible = existing && !string.IsNullOrWhiteSpace(_folderPath);
        if (_destQuick.IsChecked == true)
        {
            _folderPath = null;
            _folderPathText.Text = "";
            _folderPathText.IsVisible = false;
        }
        else if (existing && !string.IsNullOrWhiteSpace(_folderPath))
            _folderPathText.Text = _folderPath;
        SyncNewProjectPathPanel();
    }

    private void SyncNewProjectPathPanel()
    {
        // The panel appears only on the Name step with the new-folder option; on any other step it
        // stays hidden even when new-folder is chosen.
        var newFolder = _step == Step.Name && _destNewFolder.IsChecked == true;
        _newProjectPathPanel.IsVisible = newFolder;
        if (newFolder)
        {
            // A folder is suggested only when the box is empty, so a path the user typed is not
            // replaced on every sync.
            if (string.IsNullOrWhiteSpace(_projectFolderPathBox.Text))
                RefreshNewProjectFolderPath();
            RefreshSetDefaultProjectPathLink();
        }
    }

    private void RefreshNewProjectFolderPath()
    {
        // Returns during a programmatic write to the path box, and outside new-folder mode, so the
        // suggestion never lands while another destination is active.
        if (_suppressPathUiEvents || _destNewFolder.IsChecked != true)
            return;

        if (string.IsNullOrWhiteSpace(_projectsRoot))
            _projectsRoot = _defaultProjectPath;

        // The suggestion is the projects root joined with a slug of the current board name, made
        // unique against directories that already exist.
        var folder = AllocateUniqueBoardFolder(_projectsRoot, _nameBox.Text);
        // The flag is held only for the write; the finally block clears it even if setting Text
        // throws, so later refreshes are not blocked for good.
        _suppressPathUiEvents = true;
        try
        {
            _projectFolderPathBox.Text = folder;
        }
        finally
        {
            _suppressPathUiEvents = false;
        }

        RefreshSetDefaultProjectPathLink();
    }

    private void RefreshSetDefaultProjectPathLink()
    {
        // PathsEqual trims trailing separators and ignores case, so a root of C:\Work and a
        // default of C:\Work\ count as equal and the link stays hidden.
        var show = !string.IsNullOrWhiteSpace(_projectsRoot) &&
                   !PathsEqual(_projectsRoot, _defaultProjectPath);
        _setDefaultProjectPathLink.IsVisible = show;
        if (!show)
        {
            // The text is cleared as well as hidden, so a stale root is not left in the link.
            _setDefaultProjectPathLink.Text = "";
            return;
        }

        _setDefaultProjectPathLink.Text =
            $"Set {_projectsRoot} as my default project path (current default is {_defaultProjectPath})";
        _setDefaultProjectPathLink.TextDecorations = TextDecorations.Underline;
        // The link colour follows the current theme so the underlined text stays readable on dark
        // and light backgrounds.
        _setDefaultProjectPathLink.Foreground = new SolidColorBrush(
            Color.Parse(IsDark ? "#6ea8fe" : "#2f6fed"));
    }

    /// <summary>
    /// Takes the projects root from the parent of the typed folder; for example, D:\Boards\alpha
    /// gives a root of D:\Boards. Blank text leaves the root unchanged.
    /// </summary>
    private void TrySyncProjectsRootFromPathBox()
    {
        var text = _projectFolderPathBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(text))
            return;

        try
        {
            var parent = Path.GetDirectoryName(Path.GetFullPath(text));
            // A drive root such as D:\ has no parent, so in that case the old root is kept.
            if (!string.IsNullOrWhiteSpace(parent))
                _projectsRoot = Path.GetFullPath(parent);
        }
        catch
        {
            // Ignore partial or invalid paths while typing.
        }
    }

    private async Task BrowseProjectsRootAsync()
    {
        var options = new FolderPickerOpenOptions
        {
            Title = "Choose projects folder",
            AllowMultiple = false
        };

        // The current root is tried first, then the default. TryGetStorageFolderAsync creates a
        // missing folder, so opening this picker can create it on disk.
        var start = await TryGetStorageFolderAsync(_projectsRoot) ??
                    await TryGetStorageFolderAsync(_defaultProjectPath);
        if (start != null)
            options.SuggestedStartLocation = start;

        var picked = (await StorageProvider.OpenFolderPickerAsync(options)).FirstOrDefault();
        var path = picked?.TryGetLocalPath();
        // A cancelled picker, or a folder with no local path, leaves the root and the suggested
        // folder unchanged.
        if (string.IsNullOrWhiteSpace(path))
            return;

        _projectsRoot = Path.GetFullPath(path);
        // Picking a root always replaces the folder in the path box with a fresh unique suggestion
        // under it, even if the user had edited the box.
        RefreshNewProjectFolderPath();
    }

    /// <summary>
    /// The file is parsed as soon as it is picked. GoNextAsync uses a non-null _trelloImportResult
    /// to decide whether Next can finish the import.
    /// </summary>
    private async Task ChooseTrelloJsonAsync()
    {
        var options = new FilePickerOpenOptions
        {
            Title = "Choose Trello board JSON",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Trello JSON") { Patterns = new[] { "*.json" } },
                FilePickerFileTypes.All
            }
        };

        var file = (await StorageProvider.OpenFilePickerAsync(options)).FirstOrDefault();
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            var result = TrelloBoardImporter.ImportFromFile(path);
            _trelloImportResult = result;
            _trelloImportPath = path;
            _trelloImportPathText.Text = path;
            _trelloImportPathText.IsVisible = true;

            // Archived cards are left out of the count, and tags and background appear only when
            // present; for example: Sprint — 4 stages, 12 cards, 3 tags.
            var cardCount = result.Content.Cards.Count(c => !c.IsArchived);
            var tagCount = result.Content.Tags.Count;
            _trelloImportSummaryText.Text =
                $"{result.SourceBoardName ?? "Imported board"} — {result.Content.Stages.Count} stages, {cardCount} cards" +
                (tagCount > 0 ? $", {tagCount} tags" : "") +
                (string.IsNullOrWhiteSpace(result.WallpaperUrl) ? "" : ", Trello background");
            _trelloImportSummaryText.IsVisible = true;
        }
        catch (Exception ex)
        {
            // Any import failure clears the stored result and path, so Next on the Trello option
            // does nothing until a file imports without error. The error text reuses the summary
            // line.
            _trelloImportResult = null;
            _trelloImportPath = null;
            _trelloImportPathText.IsVisible = false;
            _trelloImportSummaryText.Text = $"Could not import Trello JSON: {ex.Message}";
            _trelloImportSummaryText.IsVisible = true;
        }
    }

    /// <summary>
    /// A missing directory is created before the lookup. Any failure, including a failed create,
    /// yields null, so the caller opens its picker with no suggested start.
    /// </summary>
    private async Task<IStorageFolder?> TryGetStorageFolderAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            var full = Path.GetFullPath(path);
            if (!Directory.Exists(full))
                Directory.CreateDirectory(full);
            return await StorageProvider.TryGetFolderFromPathAsync(full);
        }
        catch
        {
            return null;
        }
    }

    private static string AllocateUniqueBoardFolder(string projectsRoot, string boardName)
    {
        // Names that sanitise to blank or to "unknown" become "board".
        var slug = DodaluLocalState.SanitizeProjectId(boardName);
        if (string.IsNullOrWhiteSpace(slug) ||
            slug.Equals("unknown", StringComparison.OrdinalIgnoreCase))
            slug = "board";

        var candidate = Path.Combine(projectsRoot, slug);
        // Numbering starts at 2; if root/board and root/board-2 exist, the result is root/board-3.
        // Only directories are checked, so a file with the same name does not count.
        var suffix = 2;
        while (Directory.Exists(candidate))
        {
            candidate = Path.Combine(projectsRoot, $"{slug}-{suffix}");
            suffix++;
        }

        return candidate;
    }

    /// <summary>
    /// Both sides are trimmed, made absolute and stripped of trailing separators, then compared
    /// ignoring case on every platform. A blank side or a path that fails to resolve gives false.
    /// </summary>
    private static bool PathsEqual(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;

        try
        {
            return string.Equals(
                Path.GetFullPath(left.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(right.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private void ShowStep(Step step)
    {
        _step = step;
        // _furthestStep only grows, and NavigateToStep uses it as the upper limit for jumps.
        if (step > _furthestStep)
            _furthestStep = step;
        var isSettings = step == Step.Settings;
        _contentScroll.IsVisible = step is Step.Destination or Step.Name;
        _settingsScroll.IsVisible = isSettings;
        _stepDestination.IsVisible = step == Step.Destination;
        _stepName.IsVisible = step == Step.Name;
        _stepStructure.IsVisible = step == Step.Structure;
        _stepLook.IsVisible = step == Step.Look;
        _backButton.IsVisible = step != Step.Destination;
        // The label reads Create on Settings because GoNextAsync completes the board from that
        // step.
        _nextButton.Content = isSettings ? "Create" : "Next";
        // Both scroll offsets are reset so each step opens at its top.
        _contentScroll.Offset = new Vector(0, 0);
        _settingsScroll.Offset = new Vector(0, 0);

        (_titleText.Text, _subtitleText.Text) = step switch
        {
            Step.Destination => ("New board", _destTrelloImport.IsChecked == true
                ? "Import a Trello board JSON export as a quick board on this computer."
                : "Choose where this board should live."),
            Step.Name => (
                "Name your board",
                _destNewFolder.IsChecked == true
                    ? "Choose a title and the folder where this board will live."
                    : "This title appears in the Boards list and window chrome."),
            Step.Structure => ("Structure", "Pick stages and optional starter cards."),
            Step.Look => ("Look", "Colors, wallpaper, and display preferences."),
            Step.Settings => ("Settings", "Review defaults from your templates before creating."),
            _ => ("New board", "")
        };

        SyncNewProjectPathPanel();
        RefreshTimelineVisuals();
        RefreshDestinationNextButton();
        // Previews are started without awaiting, so ShowStep returns before they finish.
        if (step == Step.Structure)
            _ = RefreshStructurePreviewAsync();
        else if (step == Step.Look)
            _ = RefreshLookPreviewAsync();
    }

    private void RefreshEffortTrackingDetailsVisibility()
    {
        _effortTrackingDetails.IsVisible = _useEffortSwitch.IsChecked == true;
    }

    /// <summary>Allows revisiting earlier steps without losing progress ahead.</summary>
    private void NavigateToStep(Step step)
    {
        // Steps beyond the furthest one reached are ignored, so forward jumps can only land on
        // steps that GoNextAsync has already led to.
        if (step > _furthestStep)
            return;
        ShowStep(step);
        if (step == Step.Name)
            _nameBox.Focus();
    }

    private void GoBack()
    {
        if (_step == Step.Destination)
            return;
        // Relies on the Step values being in wizard order, so _step - 1 is the previous step.
        NavigateToStep(_step - 1);
    }

    private async Task GoNextAsync()
    {
        // Each case checks its step before showing the next one; a failed check returns and leaves
        // the user where they are.
        switch (_step)
        {
            case Step.Destination:
                if (_destTrelloImport.IsChecked == true)
                {
                    // With the Trello option, Next stays inert until a file has imported without
                    // error, and then the dialog closes without the Name step.
                    if (_trelloImportResult == null)
                        return;
                    CompleteTrelloCreate();
                    return;
                }

                // False means either a cancelled picker or a dialog already closed to open an
                // existing board; in both cases Name must not be shown.
                if (!await AdvanceFromDestinationAsync())
                    return;
                ShowStep(Step.Name);
                _nameBox.Focus();
                break;
            case Step.Name:
                if (string.IsNullOrWhiteSpace(_nameBox.Text))
                {
                    _nameBox.Focus();
                    return;
                }

                // The new-project folder is committed here, so a blank, invalid or occupied folder
                // keeps the user on Name.
                if (_destNewFolder.IsChecked == true && !await CommitNewProjectFolderPathAsync())
                    return;

                ShowStep(Step.Structure);
                break;
            case Step.Structure:
                if (SelectedStructure() == null)
                    return;
                // The recommended look comes from the chosen structure. Clearing _settingsHydrated
                // makes Settings reload from the templates, which drops earlier edits to its
                // switches.
                UpdateRecommendedLook();
                PopulateLookList(_recommendedLookId);
                _settingsHydrated = false;
                ShowStep(Step.Look);
                break;
            case Step.Look:
                // Loading finishes before Settings is shown, so the switches display the template
                // values.
                await HydrateSettingsAsync();
                ShowStep(Step.Settings);
                break;
            case Step.Settings:
                await CompleteCreateAsync();
                break;
        }
    }

    private async Task<bool> AdvanceFromDestinationAsync()
    {
        // Quick and new-folder options clear _folderPath; for new-folder it is set later by
        // CommitNewProjectFolderPathAsync. Any other choice opens the existing-folder picker.
        if (_destQuick.IsChecked == true)
        {
            _folderPath = null;
            SyncFolderPathVisibility();
            return true;
        }

        if (_destNewFolder.IsChecked == true)
        {
            _folderPath = null;
            if (string.IsNullOrWhiteSpace(_projectsRoot))
                _projectsRoot = _defaultProjectPath;
            SyncFolderPathVisibility();
            return true;
        }

        var options = new FolderPickerOpenOptions
        {
            Title = "Choose an existing project folder",
            AllowMultiple = false
        };
        var start = await TryGetStorageFolderAsync(_defaultProjectPath);
        if (start != null)
            options.SuggestedStartLocation = start;

        var picked = (await StorageProvider.OpenFolderPickerAsync(options)).FirstOrDefault();
        var path = picked?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var folder = Path.GetFullPath(path);
        // A folder that already holds dodalu.json opens that board instead: the dialog closes with
        // an OpenExisting result, and false stops GoNextAsync from going on.
        if (File.Exists(Path.Combine(folder, "dodalu.json")))
        {
            _result = NewBoardWizardResult.OpenExisting(folder);
            Close(_result);
            return false;
        }

        _folderPath = folder;
        SyncFolderPathVisibility();
        // The folder name becomes the board name only when no name has been typed.
        if (string.IsNullOrWhiteSpace(_nameBox.Text))
            _nameBox.Text = new DirectoryInfo(folder).Name;
        return true;
    }

    /// <summary>
    /// An empty box gets a fresh suggestion first; if none can be made, the empty text makes
    /// GetFullPath throw and the invalid-folder message shows. The folder itself is not created
    /// here.
    /// </summary>
    private async Task<bool> CommitNewProjectFolderPathAsync()
    {
        var folder = _projectFolderPathBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(folder))
        {
            RefreshNewProjectFolderPath();
            folder = _projectFolderPathBox.Text?.Trim() ?? "";
        }

        try
        {
            folder = Path.GetFullPath(folder);
        }
        catch
        {
            await ConfirmDialog.ShowMessageAsync(
                this,
                "Invalid folder",
                "Enter a valid project folder path.",
                "OK");
            return false;
        }

        if (File.Exists(Path.Combine(folder, "dodalu.json")))
        {
            await ConfirmDialog.ShowMessageAsync(
                this,
                "Folder already has a board",
                $"{folder} already contains a Dodalu board (dodalu.json). Choose another folder.",
                "OK");
            return false;
        }

        // On success the root becomes the folder's parent and the box is rewritten with the
        // absolute path, so the default-path link compares the normalised root.
        var parent = Path.GetDirectoryName(folder);
        if (!string.IsNullOrWhiteSpace(parent))
            _projectsRoot = Path.GetFullPath(parent);

        _folderPath = folder;
        _projectFolderPathBox.Text = folder;
        RefreshSetDefaultProjectPathLink();
        return true;
    }

    private async Task HydrateSettingsAsync()
    {
        // Runs once per visit to Settings after Structure; GoNextAsync resets the flag when
        // leaving Structure.
        if (_settingsHydrated)
            return;

        DodaluContent? structureContent = null;
        DodaluLook? lookContent = null;

        var structure = SelectedStructure();
        if (structure != null)
        {
            // The structure template supplies only content flags (card archive, effort, MCP effort
            // writes); the look template supplies only display features.
            var (content, _, _) = await _templates.LoadAsync(structure.Id);
            structureContent = content;
        }

        var look = SelectedLook();
        if (look != null)
        {
            var (_, lookFrom, _) = await _templates.LoadAsync(look.Id);
            lookContent = lookFrom;
        }

        // Without a selected template, defaults built with the "wizard" id fill in.
        lookContent ??= DodaluLook.CreateDefault("wizard");
        structureContent ??= DodaluContent.CreateDefault("wizard");

        // Features compared with != false default to on when unset, and those compared with ==
        // true default to off; for example, an unset StageTitleOnOwnRow is on and an unset
        // CenterStageTitles is off.
        _stageTitleOnOwnRowSwitch.IsChecked = lookContent.Features.StageTitleOnOwnRow != false;
        _centerStageTitlesSwitch.IsChecked = lookContent.Features.CenterStageTitles == true;
        // The stage and bucket counts each fall back to the shared ShowStageBucketCardCounts flag,
        // which itself counts as on when unset.
        _showStageCardCountsSwitch.IsChecked =
            lookContent.Features.ShowStageCardCounts ??
            (lookContent.Features.ShowStageBucketCardCounts != false);
        _showBucketCardCountsSwitch.IsChecked =
            lookContent.Features.ShowBucketCardCounts ??
            (lookContent.Features.ShowStageBucketCardCounts != false);
        _showTagFiltersSwitch.IsChecked = lookContent.Features.ShowTagFilters != false;
        _useColumnHeaderCardOpsSwitch.IsChecked = lookContent.Features.UseColumnHeaderCardOps != false;
        _useNumbersSwitch.IsChecked = lookContent.Features.UseNumbers != false;
        _showTagsOnCardsSwitch.IsChecked = lookContent.Features.ShowTagsOnCards != false;
        _showAttachmentCountSwitch.IsChecked = lookContent.Features.ShowAttachmentCount != false;
        _useSpecsSwitch.IsChecked = lookContent.Features.UseSpecs != false;
        _useCardArchiveSwitch.IsChecked = structureContent.UseCardArchive != false;
        _useEffortSwitch.IsChecked = structureContent.UseEffort == true;
        _hideEmptyEffortBubblesSwitch.IsChecked = lookContent.Features.HideEmptyEffortBubbles == true;
        _showRemainingEffortSwitch.IsChecked = lookContent.Features.ShowRemainingEffort != false;
        _showSpentEffortSwitch.IsChecked = lookContent.Features.ShowSpentEffort == true;
        _allowMcpEffortWritesSwitch.IsChecked = structureContent.AllowMcpEffortWrites == true;
        // Syncs the effort details with the loaded UseEffort value before the step is shown.
        RefreshEffortTrackingDetailsVisibility();
        _settingsHydrated = true;
    }

    private async Task CompleteCreateAsync()
    {
        // The name, structure and folder are checked again, and a failure sends the user back to
        // the step that needs fixing.
        var name = _nameBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            ShowStep(Step.Name);
            _nameBox.Focus();
            return;
        }

        var structure = SelectedStructure();
        if (structure == null)
        {
            ShowStep(Step.Structure);
            return;
        }

        // The folder is committed again so it is rechecked for dodalu.json just before the result
        // is built.
        if (_destNewFolder.IsChecked == true && !await CommitNewProjectFolderPathAsync())
        {
            ShowStep(Step.Name);
            return;
        }

        _result = new NewBoardWizardResult
        {
            Outcome = NewBoardWizardOutcome.Create,
            DisplayName = name,
            DestinationRoot = _folderPath,
            StructureTemplateId = structure.Id,
            LookTemplateId = SelectedLook()?.Id,
            Overrides = new BoardTemplateCreateOverrides
            {
                StageTitleOnOwnRow = _stageTitleOnOwnRowSwitch.IsChecked == true,
                CenterStageTitles = _centerStageTitlesSwitch.IsChecked == true,
                ShowStageCardCounts = _showStageCardCountsSwitch.IsChecked == true,
                ShowBucketCardCounts = _showBucketCardCountsSwitch.IsChecked == true,
                ShowTagFilters = _showTagFiltersSwitch.IsChecked == true,
                UseColumnHeaderCardOps = _useColumnHeaderCardOpsSwitch.IsChecked == true,
                UseNumbers = _useNumbersSwitch.IsChecked == true,
                ShowTagsOnCards = _showTagsOnCardsSwitch.IsChecked == true,
                ShowAttachmentCount = _showAttachmentCountSwitch.IsChecked == true,
                UseSpecs = _useSpecsSwitch.IsChecked == true,
                UseCardArchive = _useCardArchiveSwitch.IsChecked == true,
                UseEffort = _useEffortSwitch.IsChecked == true,
                HideEmptyEffortBubbles = _hideEmptyEffortBubblesSwitch.IsChecked == true,
                ShowRemainingEffort = _showRemainingEffortSwitch.IsChecked == true,
                ShowSpentEffort = _showSpentEffortSwitch.IsChecked == true,
                AllowMcpEffortWrites = _allowMcpEffortWritesSwitch.IsChecked == true
            }
        };

        Close(_result);
    }

    private void CompleteTrelloCreate()
    {
        if (_trelloImportResult == null)
            return;

        // A missing or blank board name becomes "Imported board", and the name is then cut to 80
        // characters.
        var name = _trelloImportResult.SourceBoardName?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
            name = "Imported board";
        name = DodaluBoardRules.Truncate(name, 80);

        _result = new NewBoardWizardResult
        {
            Outcome = NewBoardWizardOutcome.Create,
            IsTrelloImport = true,
            DisplayName = name,
            DestinationRoot = null,
            TrelloImport = _trelloImportResult
        };

        Close(_result);
    }

    /// <summary>
    /// Null when nothing is selected or the selection is not a TemplateListItem; GoNextAsync and
    /// CompleteCreateAsync treat a null structure as not ready.
    /// </summary>
    private BoardTemplateInfo? SelectedStructure()
        => (_structureList.SelectedItem as TemplateListItem)?.Info;

    private BoardTemplateInfo? SelectedLook()
        => (_lookList.SelectedItem as TemplateListItem)?.Info;
}
