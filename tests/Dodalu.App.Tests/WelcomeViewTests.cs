using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.App.Views;

namespace VelmeRex.Dodalu.App.Tests;

/// <summary>The window reads the static launch arguments, so it runs apart from the tests that set them.</summary>
[CollectionDefinition(nameof(MainWindowCollection), DisableParallelization = true)]
public sealed class MainWindowCollection;

[Collection(nameof(MainWindowCollection))]
public sealed class WelcomeViewTests
{
    [AvaloniaFact]
    public async Task A_known_board_gets_a_tile_on_the_welcome_page_once_the_licence_nag_is_continued()
    {
        TestEnvironment.SkipWhereHomeIsNotRedirected();
        LaunchArguments.Configure([]);
        var board = TestEnvironment.NewFolder("welcome-board");
        var services = App.BuildServices();
        await services.GetRequiredService<AppOptionsService>().EnrollKnownBoardAsync(board);
        var window = ActivatorUtilities.CreateInstance<MainWindow>(services);
        window.Show();
        try
        {
            // No key exists, so the start-up nag covers the window before the welcome page opens.
            var nagHost = window.FindControl<ContentControl>("LicenseNagHost")!;
            await UntilAsync(() => nagHost.Content is LicenseNagView);
            var welcomeHost = window.FindControl<ContentControl>("WelcomeHost")!;
            Assert.IsNotType<WelcomeView>(welcomeHost.Content);
            Click(Named<Button>((LicenseNagView)nagHost.Content!, "LicenseNagContinueButton"));

            await UntilAsync(() => welcomeHost.Content is WelcomeView);
            var tile = Assert.Single(((WelcomeView)welcomeHost.Content!).GetLogicalDescendants().OfType<Button>(), button => Equals(button.Tag, board));
            Assert.Contains(tile.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == Path.GetFileName(board));
            Assert.Null(nagHost.Content);
        }
        finally
        {
            await CloseAsync(window);
        }
    }

    /// <summary>Starts the window as the program does, with --open or without (the boards page), and goes past the licence nag.</summary>
    internal static async Task<MainWindow> OpenBoardWindowAsync(string? board)
    {
        var window = await StartPastTheNagAsync(board is null ? [] : ["--open", board]);
        var host = window.FindControl<ContentControl>(board is null ? "WelcomeHost" : "DashboardContentHost")!;
        await UntilAsync(() => board is null ? host.Content is WelcomeView : host.Content is DashboardView);
        return window;
    }

    internal static async Task<MainWindow> StartPastTheNagAsync(string[] args)
    {
        LaunchArguments.Configure(args);
        App.BuildServices();
        var window = new MainWindow();
        window.Show();
        var nagHost = window.FindControl<ContentControl>("LicenseNagHost")!;
        await UntilAsync(() => nagHost.Content is LicenseNagView);
        Click(Named<Button>((LicenseNagView)nagHost.Content!, "LicenseNagContinueButton"));
        return window;
    }

    /// <summary>Closing takes the window two passes; the test waits for both, so no save is left running.</summary>
    internal static async Task CloseAsync(MainWindow window)
    {
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Close();
        await UntilAsync(() => closed);
        LaunchArguments.Configure([]);
    }

    internal static T Named<T>(ILogical root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().Single(control => control.Name == name);

    internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Lets the UI thread run the window's async work until the condition holds (10 s at most).</summary>
    internal static async Task UntilAsync(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 10_000, "Timed out waiting for the window.");
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }
}
