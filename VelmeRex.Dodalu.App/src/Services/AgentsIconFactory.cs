/*
 * Builds an Avalonia Image control showing the bundled agent PNG, scaled uniformly into a square
 * of the given size.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace VelmeRex.Dodalu.App.Services;

public static class AgentsIconFactory
{
    static readonly Uri AgentPng = new("avares://Dodalu/Assets/agent.png");

    public static Control Create(double size, ThemeVariant? themeVariant = null)
    {
        // Opens the asset and decodes a new bitmap on each call, so every icon gets its own
        // Bitmap.
        var stream = AssetLoader.Open(AgentPng);
        var bitmap = new Bitmap(stream);
        var image = new Image
        {
            Width = size,
            Height = size,
            Margin = new Thickness(2, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            Source = bitmap,
        };
        return image;
    }
}
