using Avalonia.Media;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>Dodalu brand colors.</summary>
public static class DodaluBrand
{
    /// <summary>The Dodalu yellow accent.</summary>
    public const string AccentYellow = "#fec33d";

    /// <summary>
    /// Parsed once from AccentYellow; every caller gets the same brush.
    /// </summary>
    public static IBrush AccentYellowBrush { get; } =
        new SolidColorBrush(Color.Parse(AccentYellow));
}
