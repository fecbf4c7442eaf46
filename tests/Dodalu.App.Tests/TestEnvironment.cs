using System.Runtime.CompilerServices;
using VelmeRex.Dodalu.Core;

namespace VelmeRex.Dodalu.App.Tests;

/// <summary>
/// Before any test runs, every per-user folder the app reads is pointed at one temp folder for the
/// run: HOME (agent client configs, and through it ~/.config for settings.json and
/// ~/.local/share) and <see cref="DodaluLocalState.Root"/>. Windows reads its known folders from the
/// shell, not the environment, so tests that use the default per-user paths skip there.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dodalu-app-tests-" + Guid.NewGuid().ToString("N"));

    public static string Home => Path.Combine(Root, "home");

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        DodaluLocalState.SetRootOverride(Path.Combine(Root, "local"));
    }

    /// <summary>A new empty folder under the run's temp folder.</summary>
    public static string NewFolder(string name) =>
        Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    public static void SkipWhereHomeIsNotRedirected() =>
        Assert.SkipWhen(OperatingSystem.IsWindows(), "Per-user folders on Windows do not follow HOME.");
}
