/*
 * Makes the service calls behind opening a project and keeping the known-board list stored in app
 * options. An open runs workspace repair, project option reload, state load and known-board
 * enrollment in that order. It then packages the root, the loaded state and the new-workspace flag
 * as ProjectOpenResult. A recent open checks the folder first; if it is gone, the folder is
 * dropped from the known boards and a Missing result is returned instead.
 */
using System.IO;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.Dodalu.App.Services;

namespace VelmeRex.Dodalu.App.Views;

public sealed class ProjectShellController
{
    private readonly AppOptionsService _appOptions;
    private readonly DodaluProjectService _projects;
    private readonly ProjectOptionsService _projectOptions;

    public ProjectShellController(
        AppOptionsService appOptions,
        DodaluProjectService projects,
        ProjectOptionsService projectOptions)
    {
        _appOptions = appOptions;
        _projects = projects;
        _projectOptions = projectOptions;
    }

    public bool HasWorkspace(string projectRoot)
    {
        return _projects.HasWorkspace(projectRoot);
    }

    public async Task<IReadOnlyList<string>> LoadKnownBoardsAsync()
    {
        // Options are loaded on demand before Current is read, so the first call also sees the
        // stored list.
        await _appOptions.EnsureLoadedAsync();
        return _appOptions.Current.KnownBoards;
    }

    public async Task RemoveKnownBoardAsync(string projectRoot)
    {
        await _appOptions.RemoveKnownBoardAsync(projectRoot);
    }

    public async Task<ProjectOpenResult> OpenProjectAsync(string projectRoot, bool isNewWorkspace = false)
    {
        // Repair runs before options and state are read so both see the repaired workspace.
        // Enrollment comes last, so a failing load throws before the folder is added to the known
        // boards.
        await _projects.RepairWorkspaceAsync(projectRoot);
        await _projectOptions.ReloadAsync(projectRoot);
        var state = await _projects.LoadStateAsync(projectRoot);
        await _appOptions.EnrollKnownBoardAsync(projectRoot);
        return new ProjectOpenResult(projectRoot, state, isNewWorkspace);
    }

    public async Task<RecentProjectOpenResult> OpenRecentProjectAsync(string projectRoot)
    {
        if (!Directory.Exists(projectRoot))
        {
            await _appOptions.RemoveMissingKnownBoardAsync(projectRoot);
            return RecentProjectOpenResult.Missing(projectRoot);
        }

        // No flag is passed here, so a recent open always reports IsNewWorkspace as false.
        return RecentProjectOpenResult.Opened(await OpenProjectAsync(projectRoot));
    }
}

public sealed record ProjectOpenResult(
    string ProjectRoot,
    DodaluState State,
    bool IsNewWorkspace = false);

/// <summary>
/// When IsMissing is true, OpenedProject is null; Opened always sets it.
/// </summary>
public sealed record RecentProjectOpenResult(
    string ProjectRoot,
    bool IsMissing,
    ProjectOpenResult? OpenedProject)
{
    public static RecentProjectOpenResult Missing(string projectRoot)
    {
        return new RecentProjectOpenResult(projectRoot, true, null);
    }

    public static RecentProjectOpenResult Opened(ProjectOpenResult openedProject)
    {
        return new RecentProjectOpenResult(openedProject.ProjectRoot, false, openedProject);
    }
}
