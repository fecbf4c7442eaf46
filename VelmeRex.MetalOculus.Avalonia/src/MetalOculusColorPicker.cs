using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;

namespace VelmeRex.MetalOculus.Avalonia;

/// <summary>
/// A headed colour picker. The picking itself is Avalonia's ColorView; this control adds the header
/// and the "#rrggbb" text form of the colour.
/// </summary>
public sealed class MetalOculusColorPicker : UserControl
{
    private readonly TextBlock _header;
    private readonly ColorView _colorView;

    public MetalOculusColorPicker()
    {
        // The ColorView templates ship with the colour picker package and are not part of the
        // application theme, so they are included here.
        Styles.Add(new StyleInclude(new Uri("avares://VelmeRex.MetalOculus.Avalonia/"))
        {
            Source = new Uri("avares://Avalonia.Controls.ColorPicker/Themes/Fluent/Fluent.xaml")
        });
        _header = new TextBlock { FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        _colorView = new ColorView { IsAlphaEnabled = false, IsAlphaVisible = false };
        _colorView.ColorChanged += (_, args) => ColorChanged?.Invoke(this, args.NewColor);
        Content = new StackPanel { Children = { _header, _colorView } };
    }

    public event EventHandler<Color>? ColorChanged;

    public string Header
    {
        get => _header.Text ?? string.Empty;
        set => _header.Text = value;
    }

    public Color Color
    {
        get => _colorView.Color;
        set => _colorView.Color = value;
    }

    public string Hex => ToHex(Color);

    /// <summary>
    /// Reads "#rgb", "#rrggbb" or "#aarrggbb", with or without the "#"; colour names are refused.
    /// </summary>
    public static bool TryParseHex(string? value, out Color color)
    {
        color = default;
        return !string.IsNullOrWhiteSpace(value) && Color.TryParse("#" + value.Trim().TrimStart('#'), out color);
    }

    public static string ToHex(Color color) => $"#{color.R:x2}{color.G:x2}{color.B:x2}";
}
