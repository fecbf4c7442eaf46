using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;

namespace VelmeRex.Dodalu.App.Services.Shell;

/// <summary>
/// Gives a window the icon embedded in the running executable, as its big (taskbar, Alt+Tab) and
/// small (title bar) icons, so the taskbar button matches the installed shortcut. Callers check
/// for Windows first.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsTaskbarIcon
{
    private const uint WmSetIcon = 0x0080;
    private const nint IconSmall = 0;
    private const nint IconBig = 1;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int iconIndex, out nint largeIcon, out nint smallIcon, uint icons);

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);

    /// <summary>Applies the icon now when the window has its native handle, else once it opens.</summary>
    public static void ApplyToMainWindowWhenReady(Window window)
    {
        if (window.TryGetPlatformHandle() is not null)
            ApplyFromProcessExecutable(window);
        else
            window.Opened += (_, _) => ApplyFromProcessExecutable(window);
    }

    /// <summary>Does nothing without a native handle, an executable path or an icon in it.</summary>
    public static void ApplyFromProcessExecutable(Window window)
    {
        var handle = window.TryGetPlatformHandle()?.Handle ?? 0;
        var executable = Environment.ProcessPath;
        if (handle == 0 || string.IsNullOrEmpty(executable))
            return;

        if (ExtractIconEx(executable, 0, out var large, out var small, 1) == 0)
            return;

        if (large != 0)
            SendMessage(handle, WmSetIcon, IconBig, large);
        if (small != 0)
            SendMessage(handle, WmSetIcon, IconSmall, small);
    }
}
