/*
 * Saves and applies board looks and opens, moves or launches boards from the main window. A "look"
 * is a board's appearance, stage and tag colours and theme mode. Template saving and preset
 * loading read the project through _projects and store templates in BoardTemplateStore. Loading a
 * preset also imports the template's wallpaper and records an undo entry before writing. Every way
 * of opening a board goes through _projectOpenCommands. Its result is handled by
 * ApplyProjectOpenCommandResultAsync, and only an Opened outcome reaches ApplyOpenedProjectAsync.
 * That method switches _currentProjectRoot, undo history, the state watcher, theme and dashboard
 * over to the new board.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = System.IO.Path;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using MarkView.Avalonia;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Loads state and look first so the dialog can start from the board's display name. A null
    /// dialog result means the user cancelled, and nothing is written. Any exception from loading,
    /// resolving or saving is shown in a message dialog instead of being rethrown.
    /// </summary>
    private async Task SaveBoardAsTemplateAsync(string projectRoot, Control launcher)
    {
        try
        {
            var state = await _projects.LoadStateAsync(projectRoot);
            var look = await _projects.LoadLookAsync(projectRoot);
            var saveOptions = await SaveBoardTemplateDialog.ShowAsync(this, launcher, state.DisplayName);
            if (saveOptions is null)
                return;

            // The wallpaper is resolved to an absolute path so the store can find the actual file
            // to keep with the template.
            var wallpaperPath = _wallpapers.ResolveWallpaperAbsolutePath(projectRoot, state.ProjectId, look.Appearance.WallpaperFile);
            var store = new BoardTemplateStore();
            var saved = await store.SaveFromBoardAsync(state, look, saveOptions, wallpaperPath);
            await ConfirmDialog.ShowMessageAsync(this, "Template saved", $"“{saved.Name}” is available when creating a board.", "OK", DialogPlacementMode.NearLauncher);
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(this, "Could not save template", ex.Message, "OK", DialogPlacementMode.NearLauncher);
        }
    }

    /// <summary>
    /// Replaces only the board's look with the one stored in a chosen template; stages, tags and
    /// cards stay as they are. A cancelled picker or a template without a look leaves the board
    /// untouched. All failures end in a message dialog.
    /// </summary>
    private async Task LoadLookPresetAsync(string projectRoot, Control launcher)
    {
        try
        {
            var picked = await LoadLookPresetDialog.ShowAsync(this, launcher);
            if (picked is null)
                return;

            var store = new BoardTemplateStore();
            var loaded = await store.LoadAsync(picked.Id);
            if (loaded.Look is null)
            {
                await ConfirmDialog.ShowMessageAsync(this, "No look in template", $"“{picked.Name}” does not include a look theme.", "OK", DialogPlacementMode.NearLauncher);
                return;
            }

            var state = await _projects.LoadStateAsync(projectRoot);
            // The undo entry is taken from the state loaded before any change, so undo restores
            // the look as it was before the preset.
            _boardUndo.RecordLookLocal(projectRoot, state);
            var next = ApplyLookTemplateToBoard(state, loaded.Look);
            var templateDirectory = store.GetTemplateDirectory(picked.Id);
            // The wallpaper import edits the Appearance of the composed state in place and returns
            // that same object.
            next = await ImportLookWallpaperAsync(projectRoot, next, loaded.Look, templateDirectory);
            // The state watcher is told to suppress reloads before the save, and the save is the
            // app's own write.
            _projectStateWatcher!.SuppressReloadsFor(LocalStateWriteSuppress);
            await _projects.SaveStateAsync(projectRoot, next);
            // Theme mode is stored separately from the state and is written only when the template
            // names one.
            if (!string.IsNullOrWhiteSpace(loaded.Look.ThemeMode))
                await SaveProjectThemeModeAsync(projectRoot, loaded.Look.ThemeMode!);
            await RefreshDashboardStateAsync(projectRoot, next);
            UpdateUndoRedoButtons();
            // An open edit pane is closed and reopened so that it rebuilds from the new look.
            if (_boardEditDock.IsVisible)
            {
                await CloseBoardEditPaneAsync();
                await OpenBoardEditPaneAsync();
            }
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(this, "Could not load look preset", ex.Message, "OK", DialogPlacementMode.NearLauncher);
        }
    }

    /// <summary>
    /// Splits the board into content and its local look, then builds a new look. Appearance comes
    /// from the template, and so do summary length and theme mode unless the template leaves them
    /// unset. Features, shared-look flag and seed data are kept from the local look. Stage and tag
    /// looks are rebuilt only for ids present in the content, so template entries for other ids are
    /// dropped.
    /// </summary>
    private static DodaluState ApplyLookTemplateToBoard(DodaluState current, DodaluLook templateLook)
    {
        var (content, localLook) = DodaluBoardComposition.Split(current);
        // Blank ids are skipped, and ids that repeat case-insensitively keep their first entry.
        // The GroupBy step stops ToDictionary from throwing on duplicate keys.
        var stageById = templateLook.Stages
            .Where(s => !string.IsNullOrWhiteSpace(s.Id))
            .GroupBy(s => s.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var tagById = templateLook.Tags
            .Where(t => !string.IsNullOrWhiteSpace(t.Id))
            .GroupBy(t => t.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var currentStageById = localLook.Stages
            .Where(s => !string.IsNullOrWhiteSpace(s.Id))
            .GroupBy(s => s.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var currentTagById = localLook.Tags
            .Where(t => !string.IsNullOrWhiteSpace(t.Id))
            .GroupBy(t => t.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var nextLook = new DodaluLook
        {
            SchemaVersion = 1,
            ProjectId = localLook.ProjectId,
            Appearance = templateLook.Appearance.Clone(),
            SummaryDisplayLength = templateLook.SummaryDisplayLength > 0 ? templateLook.SummaryDisplayLength : localLook.SummaryDisplayLength,
            Features = localLook.Features,
            ThemeMode = string.IsNullOrWhiteSpace(templateLook.ThemeMode) ? localLook.ThemeMode : templateLook.ThemeMode,
            UseSharedLook = localLook.UseSharedLook,
            SeedHash = localLook.SeedHash,
            SeedUpdatedUtc = localLook.SeedUpdatedUtc,
            Stages = content.Stages.Select(stage =>
                    stageById.TryGetValue(stage.Id, out var fromTemplate)
                        ? new StageLook
                        {
                            Id = stage.Id,
                            BackgroundColor = fromTemplate.BackgroundColor,
                            Width = fromTemplate.Width
                        }
                        : currentStageById.TryGetValue(stage.Id, out var current)
                            ? new StageLook
                            {
                                Id = stage.Id,
                                BackgroundColor = current.BackgroundColor,
                                Width = current.Width
                            }
                            : new StageLook { Id = stage.Id, BackgroundColor = "#2b3340", Width = 1 })
                .ToList(),
            Tags = content.Tags.Select(tag =>
                    tagById.TryGetValue(tag.Id, out var fromTemplate)
                        ? new TagLook { Id = tag.Id, Color = fromTemplate.Color }
                        : currentTagById.TryGetValue(tag.Id, out var current)
                            ? new TagLook { Id = tag.Id, Color = current.Color }
                            : new TagLook { Id = tag.Id, Color = "#64b5f6" })
                .ToList()
        };

        // Recombines the untouched content with the new look into the state that gets saved.
        return DodaluBoardComposition.Compose(content, nextLook);
    }

    /// <summary>
    /// Blank or built-in default wallpapers need no copy, so the state is returned as is.
    /// </summary>
    private async Task<DodaluState> ImportLookWallpaperAsync(
        string projectRoot,
        DodaluState state,
        DodaluLook templateLook,
        string templateDirectory)
    {
        var wallpaperFile = templateLook.Appearance.WallpaperFile?.Trim();
        if (string.IsNullOrWhiteSpace(wallpaperFile) || BoardWallpaperService.IsBuiltInDefault(wallpaperFile))
            return state;

        // The template directory is searched by bare file name first, then by the stored relative
        // path with '/' converted to the platform separator. For example, "wallpapers/sky.png"
        // tries templateDir/sky.png, then templateDir/wallpapers/sky.png.
        var candidates = new[]
        {
            Path.Combine(templateDirectory, Path.GetFileName(wallpaperFile)),
            Path.Combine(templateDirectory, wallpaperFile.Replace('/', Path.DirectorySeparatorChar)),
        };
        var sourcePath = candidates.FirstOrDefault(File.Exists);
        // When the template holds no copy, the wallpaper is resolved against this project instead.
        // If it is missing there too, the board falls back to "bg_tile.png".
        if (sourcePath is null)
        {
            var existing = _wallpapers.ResolveWallpaperAbsolutePath(projectRoot, wallpaperFile);
            if (existing is null || !File.Exists(existing))
            {
                state.Appearance.WallpaperFile = "bg_tile.png";
                return state;
            }

            sourcePath = existing;
        }

        // A copy failure also falls back to "bg_tile.png", so a bad wallpaper does not abort the
        // whole preset load.
        try
        {
            var saved = await _wallpapers.CopyWallpaperAsync(projectRoot, state.ProjectId, sourcePath);
            state.Appearance.WallpaperFile = saved;
        }
        catch
        {
            state.Appearance.WallpaperFile = "bg_tile.png";
        }

        return state;
    }

    /// <summary>
    /// The method is synchronous, so the error dialog task is discarded rather than awaited.
    /// Without a launcher error text, a generic message is shown.
    /// </summary>
    private void LaunchBoardInNewInstance(string projectRoot)
    {
        if (!DodaluProcessLauncher.TryLaunchOpenProject(projectRoot, out var error))
        {
            _ = ConfirmDialog.ShowMessageAsync(
                this,
                "Could not open new window",
                error ?? "Dodalu could not launch another instance.",
                "OK",
                DialogPlacementMode.NearLauncher);
        }
    }

    /// <summary>
    /// A project passed at launch is opened as a recent project first. If that leaves no current
    /// project and the welcome screen is not already visible, the welcome screen is shown. A
    /// MissingRecent outcome shows welcome itself, and this check keeps it from being shown a
    /// second time.
    /// </summary>
    private async Task OpenFromLaunchOrWelcomeAsync()
    {
        var launchProject = LaunchArguments.OpenProjectRoot;
        if (!string.IsNullOrWhiteSpace(launchProject))
        {
            await OpenRecentProjectAsync(launchProject, openInBoardEditMode: false);
            if (!string.IsNullOrWhiteSpace(_currentProjectRoot) || _welcomeHost.IsVisible)
                return;
        }

        await ShowWelcomeAsync();
    }

    private async Task PickFolderAsync()
    {
        var options = new FolderPickerOpenOptions
        {
            Title = "Open Dodalu project folder",
            AllowMultiple = false
        };
        var folders = await StorageProvider.OpenFolderPickerAsync(options);
        // TryGetLocalPath can yield null for a folder without a local path; a null or blank
        // result, or a cancelled picker, opens nothing.
        var path = folders.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
            await OpenProjectAsync(path);
    }

    /// <summary>
    /// Moves a quick board into a folder the user picks. A folder that already holds a workspace is
    /// refused before anything is touched.
    /// </summary>
    private async Task MoveQuickBoardToFolderAsync(string sourceRoot)
    {
        var options = new FolderPickerOpenOptions
        {
            Title = "Move board to folder",
            AllowMultiple = false
        };
        var folders = await StorageProvider.OpenFolderPickerAsync(options);
        var destination = folders.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(destination))
            return;

        if (_projects.HasWorkspace(destination))
        {
            await ConfirmDialog.ShowMessageAsync(
                this,
                "Folder already has a board",
                $"{Path.GetFullPath(destination)} already contains a Dodalu project (dodalu.json). The move was cancelled. Pick a different folder.",
                "OK",
                DialogPlacementMode.NearLauncher);
            return;
        }

        // Pending flyout edits are flushed and the edit pane is closed before the files move, so
        // edits are written to the source location rather than a path that no longer exists.
        if (_boardEditFlyout is not null)
            await _boardEditFlyout.FlushAsync();
        await CloseBoardEditPaneAsync();

        await _projects.MoveLocalBoardToFolderAsync(sourceRoot, destination);
        // The known-board list is repointed from the old root to the new one before the board is
        // reopened in edit mode at its destination.
        await _appOptions.ReplaceKnownBoardPathAsync(sourceRoot, destination);
        await OpenProjectAsync(destination, openInBoardEditMode: true);
    }

    private async Task OpenProjectAsync(string projectRoot, bool openInBoardEditMode = false)
    {
        // ConfirmAddWorkspaceAsync is passed as a callback to ask the user about adding a
        // workspace.
        var result = await _projectOpenCommands!.OpenProjectAsync(
            projectRoot,
            ConfirmAddWorkspaceAsync);

        await ApplyProjectOpenCommandResultAsync(result, openInBoardEditMode);
    }

    private async Task OpenRecentProjectAsync(string projectRoot, bool openInBoardEditMode = false)
    {
        // Unlike OpenProjectAsync, this passes no confirmation callback, so no add-workspace
        // prompt is offered here.
        var result = await _projectOpenCommands!.OpenRecentProjectAsync(projectRoot);
        await ApplyProjectOpenCommandResultAsync(result, openInBoardEditMode);
    }

    /// <summary>
    /// Returns true only when the user chooses "Add Dodalu".
    /// </summary>
    private async Task<bool> ConfirmAddWorkspaceAsync(string projectRoot)
    {
        return await ConfirmDialog.ShowAsync(
            this,
            "Dodalu workspace not found",
            $"{projectRoot} does not contain a Dodalu board (dodalu.json). Add Dodalu workflow state to this folder?",
            confirmText: "Add Dodalu",
            cancelText: "Cancel",
            placement: DialogPlacementMode.NearLauncher);
    }

    private async Task ApplyProjectOpenCommandResultAsync(
        ProjectOpenCommandResult result,
        bool openInBoardEditMode = false)
    {
        // Only Opened continues past the switch. Cancelled and unknown outcomes return silently.
        // MissingRecent tells the user, then shows the welcome screen. Failed shows the error text
        // or a generic message.
        switch (result.Outcome)
        {
            case ProjectOpenCommandOutcome.Opened:
                break;
            case ProjectOpenCommandOutcome.Cancelled:
                return;
            case ProjectOpenCommandOutcome.MissingRecent:
                await ConfirmDialog.ShowMessageAsync(
                    this,
                    "Board removed from list",
                    $"{result.ProjectRoot} no longer exists. Dodalu removed it from the board list.",
                    "OK",
                    DialogPlacementMode.NearLauncher);
                await ShowWelcomeAsync();
                return;
            case ProjectOpenCommandOutcome.Failed:
                await ConfirmDialog.ShowMessageAsync(
                    this,
                    "Could not open project",
                    result.ErrorMessage ?? "Dodalu could not open this project.",
                    "OK",
                    DialogPlacementMode.NearLauncher);
                return;
            default:
                return;
        }

        // An Opened result without an OpenedProject does nothing further.
        if (result.OpenedProject is not null)
            await ApplyOpenedProjectAsync(result.OpenedProject, openInBoardEditMode);
    }

    /// <summary>
    /// The order matters. Card document layout is restored first, then undo history of the previous
    /// board is cleared, and only then does _currentProjectRoot change. After that come panes,
    /// search, catalog registration and heartbeat, the watcher, theme and dashboard. Prompts come
    /// last so they appear over the loaded board.
    /// </summary>
    private async Task ApplyOpenedProjectAsync(ProjectOpenResult opened, bool openInBoardEditMode = false)
    {
        await RestoreCardDocumentLayoutAsync(opened.ProjectRoot);
        // The roots are compared case-insensitively, so reopening the same board keeps its undo
        // history.
        if (!string.IsNullOrWhiteSpace(_currentProjectRoot) &&
            !string.Equals(_currentProjectRoot, opened.ProjectRoot, StringComparison.OrdinalIgnoreCase))
        {
            _boardUndo.Clear(_currentProjectRoot);
        }

        _currentProjectRoot = opened.ProjectRoot;
        WireCardDocumentPaneForProject(opened.ProjectRoot);
        _isBoardEditing = openInBoardEditMode;
        ClearBoardSearch();
        UpdateBoardEditButtonAppearance();
        await RegisterCatalogAsync(opened.ProjectRoot);
        _catalogHeartbeatTimer.Start();
        _projectStateWatcher!.WatchProject(opened.ProjectRoot);
        ApplyAppTheme(await _projects.GetThemeModeAsync(opened.ProjectRoot));
        await ShowDashboardAsync(opened.ProjectRoot, opened.State);
        UpdateUndoRedoButtons();
        await MaybePromptSharedLookUpdateAsync(opened.ProjectRoot);
        // A freshly created workspace asks which agent clients to set up; an existing one only
        // refreshes its agent setup.
        if (opened.IsNewWorkspace)
            await PromptInitialAgentClientsAsync(opened.ProjectRoot);
        else
            await MaybeRefreshProjectAgentSetupAsync(opened.ProjectRoot);
    }

    /// <summary>
    /// The prompt appears only when the project service reports a pending shared-look update. A
    /// decline is reported back through DeclineSharedLookAsync. Accepting adopts the shared look,
    /// then reapplies the stored theme and refreshes the board so the change shows at once.
    /// </summary>
    private async Task MaybePromptSharedLookUpdateAsync(string projectRoot)
    {
        if (!await _projects.ShouldPromptForSharedLookUpdateAsync(projectRoot))
            return;

        var confirmed = await ConfirmDialog.ShowAsync(
            this,
            "Shared settings available",
            "New UI preferences are available for this board. Update this computer to match the project folder?",
            confirmText: "Update",
            cancelText: "Not now",
            placement: DialogPlacementMode.NearLauncher);

        if (!confirmed)
        {
            await _projects.DeclineSharedLookAsync(projectRoot);
            return;
        }

        await _projects.AdoptSharedLookAsync(projectRoot);
        ApplyAppTheme(await _projects.GetThemeModeAsync(projectRoot));
        await RefreshBoardAfterFeaturesChangeAsync(projectRoot);
    }
}
