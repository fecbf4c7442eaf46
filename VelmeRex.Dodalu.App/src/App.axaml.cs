using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.App.Services.Licensing;
using VelmeRex.Dodalu.App.Services.Shell;
using VelmeRex.Dodalu.App.Services.Updates;
using VelmeRex.Dodalu.App.Views;
using VelmeRex.Dodalu.Core;

namespace VelmeRex.Dodalu.App;

public sealed partial class App : Application
{
    /// <summary>
    /// The app's service container. MainWindow's parameterless constructor and the new-board
    /// wizard resolve their services here, so it is built before the main window is created.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        BuildServices();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Builds <see cref="Services"/>: every service the main window takes, as singletons: the core
    /// (mediator, handlers, the one board store whose save hook feeds undo) and the app services
    /// built as elsewhere in the app.
    /// </summary>
    public static IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        services.AddDodaluCore();
        services.AddSingleton(_ => new AppOptionsService(new RecentFolderService(), RecentProjectsShellList.Create()));
        services.AddSingleton<DodaluProjectService>();
        services.AddSingleton<ProjectOptionsService>();
        services.AddSingleton<ProjectShellSessionService>();
        services.AddSingleton<ProjectPaneLayoutService>();
        services.AddSingleton<CardDocumentService>();
        services.AddSingleton<HelpDocumentService>();
        services.AddSingleton<WallpaperHistoryService>();
        services.AddSingleton<BoardWallpaperService>();
        services.AddSingleton(_ => new McpRegistrationService(
        [
            new CodexMcpClientAdapter(),
            new CursorMcpClientAdapter(),
            new CopilotMcpClientAdapter(),
            new ClaudeMcpClientAdapter()
        ]));
        services.AddSingleton<AgentGuidanceService>();
        services.AddSingleton<ILicenseService>(provider => new LicenseService(
            provider.GetRequiredService<AppOptionsService>(),
            CompositeLicenseCommerceProvider.CreateDefault()));
        services.AddSingleton<IAppUpdateService>(provider =>
            new VelopackUpdateService(provider.GetRequiredService<AppOptionsService>()));
        services.AddSingleton<AppInstanceCoordinator>();
        services.AddSingleton(provider =>
        {
            var appOptions = provider.GetRequiredService<AppOptionsService>();
            return new BoardUndoService(() => TimeSpan.FromSeconds(appOptions.Current.ExternalUndoCoalesceSeconds));
        });
        return Services = services.BuildServiceProvider();
    }
}
