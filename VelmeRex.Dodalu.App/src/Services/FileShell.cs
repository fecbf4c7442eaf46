/*
 * Returns false without launching anything for a blank or missing file path, and also when
 * starting the shell process throws.
 */
using System.Diagnostics;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>Opens a file with the OS default app.</summary>
public static class FileShell
{
    public static bool TryOpen(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
