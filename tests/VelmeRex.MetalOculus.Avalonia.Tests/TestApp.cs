/*
 * Registers a headless Avalonia application for the test assembly, with the Fluent theme added so
 * controls get their styles and templates.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(VelmeRex.MetalOculus.Avalonia.Tests.TestApp))]

namespace VelmeRex.MetalOculus.Avalonia.Tests;

public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize() => Styles.Add(new FluentTheme());
}
