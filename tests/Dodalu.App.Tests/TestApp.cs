using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(VelmeRex.Dodalu.App.Tests.TestApp))]

namespace VelmeRex.Dodalu.App.Tests;

/// <summary>The headless application of the windowed tests, with the app's two themes.</summary>
public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // Added after the Fluent theme so AvaloniaEdit's Fluent styles build on it. Without them
        // the editor controls get no template.
        Styles.Add(new StyleInclude(new Uri("avares://Dodalu/"))
        {
            Source = new Uri("avares://AvaloniaEdit/Themes/Fluent/AvaloniaEdit.xaml")
        });
    }
}
