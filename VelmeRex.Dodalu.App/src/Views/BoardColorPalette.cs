namespace VelmeRex.Dodalu.App.Views;

using System;
using System.Collections.Generic;
using Avalonia.Media;
using VelmeRex.Dodalu.Core.Models;

/// <summary>
/// Muted swatches tuned per theme for card and board background colors.
/// </summary>
public static class BoardColorPalette
{
    /// <summary>Deep muted blues, greens, purples, browns — works on dark boards.</summary>
    public static readonly string[] DarkSwatches =
    [
        "#121418", "#1c2128", "#2b3340", "#5a616c",
        "#6b3a3a", "#6b4a2e", "#6b5c2e", "#4a5a32",
        "#2e5a3c", "#2f4f4f", "#2a5558", "#1e3a5f",
        "#2a3358", "#4a3f5c", "#5a2e4a", "#5a2e5a"
    ];

    /// <summary>Soft pastel swatches — works on light boards.</summary>
    public static readonly string[] LightSwatches =
    [
        "#ffffff", "#f4f6f8", "#e2e8f0", "#c3cad4",
        "#f0c9c9", "#f0d0b8", "#eee4b0", "#dde8b8",
        "#c5e6cc", "#bfe0dc", "#b9dce6", "#c5daf0",
        "#c8d4f0", "#d4ccec", "#e4c8e4", "#ecc8d4"
    ];

    /// <summary>Back-compat alias — defaults to dark swatches.</summary>
    public static readonly string[] Swatches = DarkSwatches;

    /// <summary>Same saturated hex palette as board tags (see <see cref="TagColorPalette"/>).</summary>
    public static readonly string[] TagSwatches = TagColorPalette.Swatches;

    public static IReadOnlyList<string> ForTheme(bool dark) =>
        dark ? DarkSwatches : LightSwatches;

    /// <summary>
    /// Normalizes stage titles for board chrome — blank titles show an explicit "(Untitled)" hint.
    /// </summary>
    public static string DisplayStageTitle(string? title) =>
        string.IsNullOrWhiteSpace(title) ? "(Untitled)" : title.Trim();

    private static readonly IBrush DarkInk = new SolidColorBrush(Color.Parse("#1a1a1a"));
    private static readonly IBrush LightInk = new SolidColorBrush(Colors.White);
    private static readonly IBrush DarkMutedInk = new SolidColorBrush(Color.Parse("#3d4654"));
    private static readonly IBrush LightMutedInk = new SolidColorBrush(Color.Parse("#d7dee8"));

    /// <summary>Dark ink on light fills, white ink on dark fills.</summary>
    public static IBrush ContrastingInk(string? backgroundHex, string fallbackBackground = "#64b5f6")
    {
        // The default opacity of 1 leaves alpha untouched. The ink choice looks only at RGB.
        if (BrushOrFallback(backgroundHex, fallbackBackground) is not SolidColorBrush solid)
        {
            return LightInk;
        }

        return PrefersDarkInk(solid.Color) ? DarkInk : LightInk;
    }

    public static IBrush ContrastingInk(Color background)
    {
        return PrefersDarkInk(background) ? DarkInk : LightInk;
    }

    /// <summary>Hex text color contrasting with the given background.</summary>
    public static string ContrastingInkHex(string? backgroundHex, string fallbackBackground = "#64b5f6")
    {
        // This uses the same blank/invalid fallback rule as BrushOrFallback without building a
        // brush. The strings match DarkInk and LightInk.
        Color background = string.IsNullOrWhiteSpace(backgroundHex) || !Color.TryParse(backgroundHex.Trim(), out var parsed)
            ? Color.Parse(fallbackBackground)
            : parsed;

        return PrefersDarkInk(background) ? "#1a1a1a" : "#ffffff";
    }

    public static IBrush ContrastingMutedInk(string? backgroundHex, string fallbackBackground = "#64b5f6")
    {
        if (BrushOrFallback(backgroundHex, fallbackBackground) is not SolidColorBrush solid)
        {
            return LightMutedInk;
        }

        return ContrastingMutedInk(solid.Color);
    }

    public static IBrush ContrastingMutedInk(Color background)
    {
        return PrefersDarkInk(background) ? DarkMutedInk : LightMutedInk;
    }

    /// <summary>
    /// Straight-alpha Porter–Duff “source-over” blend of the foreground onto the background.
    /// </summary>
    public static Color BlendOver(Color foreground, Color background, double foregroundOpacity)
    {
        // The effective weight is opacity times the foreground's own alpha. A = 255 at opacity 0.5
        // with channels 200 over 100 gives 150.
        var opacity = Math.Clamp(foregroundOpacity, 0, 1);
        var alphaNormalized = foreground.A / 255d;
        var t = opacity * alphaNormalized;

        byte Mix(byte f, byte b) =>
            (byte)Math.Clamp((int)Math.Round(f * t + b * (1 - t)), 0, 255);

        // The background's alpha is ignored and the result is always fully opaque.
        return Color.FromRgb(
            Mix(foreground.R, background.R),
            Mix(foreground.G, background.G),
            Mix(foreground.B, background.B));
    }

    /// <summary>
    /// Moves the fill part of the way toward its contrasting ink for an emphasized border.
    /// </summary>
    public static Color EmphasizedStroke(Color fill)
    {
        // Each channel moves 38% of the way toward pure black or white. A 200 channel with dark
        // ink becomes round(200 − 76) = 124.
        byte Mix(byte from, byte to) =>
            (byte)Math.Clamp((int)Math.Round(from + (to - from) * 0.38), 0, 255);

        var ink = PrefersDarkInk(fill) ? Color.FromRgb(0, 0, 0) : Color.FromRgb(255, 255, 255);

        return Color.FromRgb(
            Mix(fill.R, ink.R),
            Mix(fill.G, ink.G),
            Mix(fill.B, ink.B));
    }

    /// <summary>
    /// Chooses black or white label ink from simple WCAG-style luminance contrast ratios.
    /// </summary>
    public static bool PrefersDarkInk(Color background)
    {
        // Black has luminance 0 and white 1, so the two ratios cross near L ≈ 0.179. Ties pick
        // dark ink. Mid-grey #808080 (L ≈ 0.216) therefore gets dark ink.
        var L = RelativeLuminance(background);
        double darkContrast = ContrastRatio(L, 0);
        double whiteContrast = ContrastRatio(L, 1);
        return darkContrast >= whiteContrast;
    }

    public static double RelativeLuminance(Color color)
    {
        double r = Linearize(color.R / 255.0);
        double g = Linearize(color.G / 255.0);
        double b = Linearize(color.B / 255.0);
        // The weights sum to 1, so the luminance stays within 0–1.
        return (0.2126 * r) + (0.7152 * g) + (0.0722 * b);
    }

    /// <summary>
    /// This is the inverse sRGB transfer curve, with a linear segment below 0.04045.
    /// </summary>
    private static double Linearize(double c)
    {
        return c <= 0.04045
            ? c / 12.92
            : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// The argument order does not matter. The 0.05 offset keeps pure black from dividing by zero,
    /// so the result stays within 1–21.
    /// </summary>
    private static double ContrastRatio(double L1, double L2)
    {
        var max = Math.Max(L1, L2);
        var min = Math.Min(L1, L2);
        return (max + 0.05) / (min + 0.05);
    }

    /// <summary>
    /// Parses a stored color; blank or invalid strings fall back to the given fallback color.
    /// </summary>
    public static IBrush BrushOrFallback(string? color, string fallback, double opacity = 1.0)
    {
        // Opacity scales the stored alpha instead of replacing it. A = 255 at 0.5 gives
        // round(127.5) = 128.
        opacity = Math.Clamp(opacity, 0, 1);
        Color c;
        if (string.IsNullOrWhiteSpace(color) ||
            !Color.TryParse(color.Trim(), out c))
        {
            // The fallback must itself be a valid color, since Color.Parse throws on bad input.
            c = Color.Parse(fallback);
        }

        return new SolidColorBrush(
            Color.FromArgb(
                (byte)Math.Clamp((int)Math.Round(c.A * opacity), 0, 255),
                c.R,
                c.G,
                c.B));
    }

    /// <summary>
    /// Alpha is dropped, so round-tripping an 8-digit value loses transparency.
    /// </summary>
    public static string ToHex(Color color) =>
        $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    public static bool TryParseHex(string? text, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var t = text.Trim();
        if (!t.StartsWith('#'))
        {
            t = "#" + t;
        }

        // Only #RRGGBB or the 8-digit form passes, because the length includes the '#'. Short
        // forms such as #RGB are rejected even when Color.TryParse accepts them.
        if (!Color.TryParse(t, out color) || (t.Length != 7 && t.Length != 9))
        {
            return false;
        }

        return true;
    }
}
