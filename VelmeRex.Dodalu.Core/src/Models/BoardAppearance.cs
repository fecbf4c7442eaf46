namespace VelmeRex.Dodalu.Core.Models;

/// <summary>
/// Board colours and wallpaper, stored in the look file. A blank colour means "use the theme's".
/// </summary>
public sealed class BoardAppearance
{
    public string? BackgroundColor { get; set; }
    public string? CardBackgroundColor { get; set; }
    public string? CardForegroundColor { get; set; }
    public string? SelectionColor { get; set; }
    public string? SelectionForegroundColor { get; set; }
    public bool ChangeSelectedCardColors { get; set; }
    public string? BucketColor { get; set; }
    public string? BucketForegroundColor { get; set; }
    public string? BucketCardColor { get; set; }
    public string? BucketCardForegroundColor { get; set; }

    /// <summary>Project-relative path or a file name in the wallpapers folder; null is the built-in tile.</summary>
    public string? WallpaperFile { get; set; }

    public string WallpaperMode { get; set; } = WallpaperModes.Tile;

    /// <summary>Stage column opacity as a fraction from 0 to 1.</summary>
    public double ColumnOpacity { get; set; } = 1d;

    public static BoardAppearance CreateDefault() => new();

    public BoardAppearance Clone() => (BoardAppearance)MemberwiseClone();

    /// <summary>Clamps to 0..1; a value that is not a number becomes fully opaque.</summary>
    public static double NormalizeColumnOpacity(double opacity) =>
        double.IsNaN(opacity) ? 1d : Math.Clamp(opacity, 0d, 1d);
}

/// <summary>How a board wallpaper is laid out.</summary>
public static class WallpaperModes
{
    public const string Fit = "fit";
    public const string Tile = "tile";
    public const string Center = "center";
    public const string Zoom = "zoom";
    public const string Stretch = "stretch";

    public static IReadOnlyList<string> All { get; } = [Fit, Tile, Center, Zoom, Stretch];

    public static bool IsValid(string? mode) =>
        mode is not null && All.Contains(mode, StringComparer.Ordinal);

    /// <summary>Trims and lowercases a known mode; anything else becomes <see cref="Fit"/>.</summary>
    public static string Normalize(string? mode)
    {
        var value = mode?.Trim().ToLowerInvariant();
        return IsValid(value) ? value! : Fit;
    }
}
