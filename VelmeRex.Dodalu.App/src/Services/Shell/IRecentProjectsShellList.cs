namespace VelmeRex.Dodalu.App.Services.Shell;

/// <summary>The operating system's list of recent boards (the Windows jump list).</summary>
public interface IRecentProjectsShellList
{
    void Publish(IReadOnlyList<string> projectRoots);
}
