/*
 * Sets the running process's explicit AppUserModelID through shell32 so Windows groups its taskbar
 * button and jump list under the identity the installer's shortcuts use.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VelmeRex.Dodalu.App.Services.Shell;

internal static class DodaluWindowsShellIds
{
    /// <summary>
    /// Must match Velopack's generated shortcut AppUserModelID and jump list registration.
    /// </summary>
    public const string AppUserModelId = "velopack.Dodalu.App";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

    [SupportedOSPlatform("windows")]
    public static void EnsureProcessAppUserModelId()
    {
        // Returning early keeps the shell32 import from being resolved on other platforms, where
        // the call would fail.
        if (!OperatingSystem.IsWindows())
            return;

        SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
    }
}
