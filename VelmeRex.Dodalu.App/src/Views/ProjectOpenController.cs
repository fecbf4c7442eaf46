/*
 * Turns the view's project-open requests into a single result record instead of exceptions.
 * ProjectOpenCommandController passes known-board listing and removal straight to
 * ProjectShellController. For opens, it wraps the shell's result in ProjectOpenCommandResult,
 * whose factory methods each set one ProjectOpenCommandOutcome. A manual open asks the caller to
 * confirm before opening a folder that has no workspace yet. A recent open reports a folder that
 * has gone as MissingRecent, and any exception from the shell becomes Failed with its message.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.Dodalu.App.Services;

namespace VelmeRex.Dodalu.App.Views;

public sealed class ProjectOpenCommandController
{
    private readonly ProjectShellController _projectShell;

    public ProjectOpenCommandController(ProjectShellController projectShell)
    {
        _projectShell = projectShell;
    }

    public async Task<IReadOnlyList<string>> LoadKnownBoardsAsync()
    {
        return await _projectShell.LoadKnownBoardsAsync();
    }

    public async Task RemoveKnownBoardAsync(string projectRoot)
    {
        await _projectShell.RemoveKnownBoardAsync(projectRoot);
    }

    public async Task<ProjectOpenCommandResult> OpenProjectAsync(
        string projectRoot,
        Func<string, Task<bool>> confirmAddWorkspaceAsync)
    {
        // The workspace check comes first so the confirmation callback runs only for folders
        // without a workspace. The same flag is passed on so the result records that the workspace
        // is new. Declining returns Cancelled without calling the shell.
        var isNewWorkspace = !_projectShell.HasWorkspace(projectRoot);
        if (isNewWorkspace && !await confirmAddWorkspaceAsync(projectRoot))
            return ProjectOpenCommandResult.Cancelled(projectRoot);

        try
        {
            return ProjectOpenCommandResult.Opened(await _projectShell.OpenProjectAsync(projectRoot, isNewWorkspace));
        }
        catch (Exception ex)
        {
            return ProjectOpenCommandResult.Failed(projectRoot, ex.Message);
        }
    }

    public async Task<ProjectOpenCommandResult> OpenRecentProjectAsync(string projectRoot)
    {
        try
        {
            var result = await _projectShell.OpenRecentProjectAsync(projectRoot);
            if (result.IsMissing)
                return ProjectOpenCommandResult.MissingRecent(projectRoot);

            // A result that is not missing but carries no project state is treated as an error;
            // the throw is caught below and reported as Failed.
            return ProjectOpenCommandResult.Opened(
                result.OpenedProject ?? throw new InvalidOperationException("Known board open result did not include project state."));
        }
        catch (Exception ex)
        {
            return ProjectOpenCommandResult.Failed(projectRoot, ex.Message);
        }
    }
}

/// <summary>
/// Each outcome has one factory: OpenedProject is set only for Opened and ErrorMessage only for
/// Failed.
/// </summary>
public sealed record ProjectOpenCommandResult(
    string ProjectRoot,
    ProjectOpenCommandOutcome Outcome,
    ProjectOpenResult? OpenedProject,
    string? ErrorMessage)
{
    public static ProjectOpenCommandResult Opened(ProjectOpenResult openedProject)
    {
        // ProjectRoot is taken from the opened project, not from the path the caller asked for.
        return new ProjectOpenCommandResult(
            openedProject.ProjectRoot,
            ProjectOpenCommandOutcome.Opened,
            openedProject,
            null);
    }

    public static ProjectOpenCommandResult Cancelled(string projectRoot)
    {
        return new ProjectOpenCommandResult(projectRoot, ProjectOpenCommandOutcome.Cancelled, null, null);
    }

    public static ProjectOpenCommandResult MissingRecent(string projectRoot)
    {
        return new ProjectOpenCommandResult(projectRoot, ProjectOpenCommandOutcome.MissingRecent, null, null);
    }

    public static ProjectOpenCommandResult Failed(string projectRoot, string errorMessage)
    {
        return new ProjectOpenCommandResult(projectRoot, ProjectOpenCommandOutcome.Failed, null, errorMessage);
    }
}

public enum ProjectOpenCommandOutcome
{
    Opened,
    Cancelled,
    MissingRecent,
    Failed
}
