using Avalonia;
using Velopack;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.App.Services.Licensing;
using VelmeRex.Dodalu.App.Services.Shell;

namespace VelmeRex.Dodalu.App;

internal static class Program
{
    /// <summary>
    /// Velopack's hooks run first, as its install and uninstall steps start the program with their
    /// own arguments and exit. The licence nag flags end the run once applied; otherwise the
    /// launch arguments are kept for the main window and the desktop lifetime starts.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack runs uninstall hooks on Windows only.
        var velopack = VelopackApp.Build();
        if (OperatingSystem.IsWindows())
            velopack.OnBeforeUninstallFastCallback(_ => DodaluUninstallCleanup.Run());
        velopack.Run();

        if (LicenseNagCli.TryApplyAsync(args).GetAwaiter().GetResult())
            return;

        LaunchArguments.Configure(args);
        if (OperatingSystem.IsWindows())
            DodaluWindowsShellIds.EnsureProcessAppUserModelId();

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
