/*
 * Picks the recent-projects shell list for the platform: the jump-list implementation on Windows,
 * and otherwise one whose Publish ignores the project roots.
 */
using System.Runtime.Versioning;

namespace VelmeRex.Dodalu.App.Services.Shell;

/// <summary>
/// Safe no-op for non-Windows platforms.
/// </summary>
public sealed class NullRecentProjectsShellList : IRecentProjectsShellList
{
    public void Publish(IReadOnlyList<string> projectRoots)
    {
    }
}

public static class RecentProjectsShellList
{
    public static IRecentProjectsShellList Create()
    {
        if (IsWindowsPlatform())
            return CreateWindowsJumpList();

        return new NullRecentProjectsShellList();
    }

    /// <summary>
    /// The guard attribute lets the platform analyzer accept the Windows-only call in Create once
    /// this check passes.
    /// </summary>
    [SupportedOSPlatformGuard("windows")]
    private static bool IsWindowsPlatform() => OperatingSystem.IsWindows();

    [SupportedOSPlatform("windows")]
    private static IRecentProjectsShellList CreateWindowsJumpList() =>
        new WindowsJumpListRecentProjectsShellList();
}
