/*
 * Returns false for a blank path or one that is not an existing directory, and when the shell
 * launch throws; true only means the start call returned.
 */
using System.Diagnostics;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>Opens a folder in the system file manager.</summary>
public static class FolderReveal
{
    public static bool TryOpen(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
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
