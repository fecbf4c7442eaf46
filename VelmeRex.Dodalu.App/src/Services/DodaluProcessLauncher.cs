/*
 * Starts a new Dodalu process, either opening a given project or with no arguments. Failures are
 * returned through an out error message instead of being thrown.
 */
using System.Diagnostics;

namespace VelmeRex.Dodalu.App.Services;

public static class DodaluProcessLauncher
{
    public static bool TryLaunchOpenProject(string projectRoot, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(projectRoot))
        {
            error = "Project path is empty.";
            return false;
        }

        return TryStartProcess(LaunchArguments.FormatOpenProjectArguments(Path.GetFullPath(projectRoot)), out error);
    }

    public static bool TryLaunchBoardsPage(out string? error)
    {
        // Empty arguments start the instance without opening a project.
        return TryStartProcess("", out error);
    }

    private static bool TryStartProcess(string arguments, out string? error)
    {
        error = null;
        var exe = ResolveExecutablePath();
        // The resolved path may be null or missing, and both cases are rejected here.
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
        {
            error = "Could not locate the Dodalu executable.";
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = arguments,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            // The log call is not awaited; it writes synchronously anyway.
            _ = DodaluLog.ErrorAsync("Failed to launch Dodalu instance", ex);
            return false;
        }
    }

    private static string? ResolveExecutablePath()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                var dir = Path.GetDirectoryName(processPath);
                // When running from a folder named "current", Dodalu.exe in the parent folder is
                // preferred, e.g. app\current\x.exe resolves to app\Dodalu.exe if it exists.
                if (!string.IsNullOrWhiteSpace(dir) &&
                    string.Equals(Path.GetFileName(dir), "current", StringComparison.OrdinalIgnoreCase))
                {
                    var root = Path.GetDirectoryName(dir)!;
                    var stub = Path.Combine(root, "Dodalu.exe");
                    if (File.Exists(stub))
                        return stub;
                }

                if (File.Exists(processPath))
                    return processPath;
            }
        }
        catch
        {
        }

        // This fallback may be null or point to a missing file, and TryStartProcess rejects both.
        return Environment.ProcessPath;
    }
}
