/*
 * Builds a small, non-interactive Avalonia preview of a board look as a layered Panel: a colored
 * background, an optional wallpaper layer, then a grid of stage columns filled with placeholder
 * card rectangles. Panel children draw in insertion order, so the grid sits on top of the
 * wallpaper and the wallpaper on top of the background. Build picks light or dark fallbacks
 * through ResolveIsDark, loads the wallpaper through TryLoadWallpaper, and builds each column with
 * BuildColumn and CardRect. Any bitmap it creates is handed back to the caller through
 * ownedWallpaper.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

internal static class LookThemePreview
{
    public static Control Build(
        DodaluLook look,
        string? templateDirectory,
        bool systemIsDark,
        BoardWallpaperService wallpapers,
        out Bitmap? ownedWallpaper)
    {
        // The out value stays null unless a wallpaper bitmap is actually created, so a null result
        // means there is nothing for the caller to hold.
        ownedWallpaper = null;
        var appearance = look.Appearance ?? BoardAppearance.CreateDefault();
        var isDark = ResolveIsDark(look.ThemeMode, systemIsDark);

        var board = new Panel { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        var canvas = new Border
        {
            Background = BoardColorPalette.BrushOrFallback(appearance.BackgroundColor, isDark ? "#1b1f24" : "#f5f7fa"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        board.Children.Add(canvas);

        // Any failure while loading gives null here, and the preview is still built with just the
        // plain background.
        var wallpaper = TryLoadWallpaper(appearance, templateDirectory, wallpapers);
        if (wallpaper is not null)
        {
            ownedWallpaper = wallpaper;
            // Only the tile check is case-insensitive. The switch below matches the normalized
            // value exactly, and any other mode falls to Stretch.Uniform; for example, "center"
            // maps to Stretch.None and draws the image at its own size.
            var wpMode = WallpaperModes.Normalize(appearance.WallpaperMode);
            if (string.Equals(wpMode, "tile", StringComparison.OrdinalIgnoreCase))
            {
                var tiled = new TiledWallpaperControl { Opacity = 0.55, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                tiled.SetBitmap(wallpaper);
                board.Children.Add(tiled);
            }
            else
            {
                board.Children.Add(new Image
                {
                    Source = wallpaper,
                    Opacity = 0.7,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Stretch = wpMode switch
                    {
                        "stretch" => Stretch.Fill,
                        "zoom" => Stretch.UniformToFill,
                        "center" => Stretch.None,
                        _ => Stretch.Uniform
                    }
                });
            }
        }

        // Stages with a blank Id are dropped. If none remain, three fixed placeholder stages are
        // used, which keeps stages.Count at least 1 for the index math below.
        var stages = look.Stages.Where(s => !string.IsNullOrWhiteSpace(s.Id)).ToList();
        if (stages.Count == 0)
        {
            stages = new List<StageLook>
            {
                new() { Id = "to-do", BackgroundColor = "#2b3340", Width = 1 },
                new() { Id = "doing", BackgroundColor = "#314235", Width = 1 },
                new() { Id = "done", BackgroundColor = "#3a3140", Width = 1 },
            };
        }

        var columnOpacity = BoardAppearance.NormalizeColumnOpacity(appearance.ColumnOpacity);
        // Card and bucket fallbacks depend on isDark, while the selection fallback is the same in
        // both modes.
        var cardBackground = string.IsNullOrWhiteSpace(appearance.CardBackgroundColor)
            ? (isDark ? "#1c2128" : "#ffffff")
            : appearance.CardBackgroundColor!;
        var bucketBackground = string.IsNullOrWhiteSpace(appearance.BucketColor)
            ? (isDark ? "#14191f" : "#e8edf3")
            : appearance.BucketColor!;
        var selectionColor = string.IsNullOrWhiteSpace(appearance.SelectionColor)
            ? "#fec33d"
            : appearance.SelectionColor!;
        var changeSelectedCard = appearance.ChangeSelectedCardColors;

        var grid = new Grid
        {
            Margin = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ColumnSpacing = 8
        };
        // Every column gets an equal star share of the width, whatever the stage defines.
        for (var i = 0; i < stages.Count; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        // The second column shows the selected card and bucket. With 3 stages this gives min(1, 2)
        // = 1. With a single stage it gives min(1, 0) = 0, so that column is used.
        var selectedColumnIndex = Math.Min(1, stages.Count - 1);
        for (var col = 0; col < stages.Count; col++)
        {
            var column = BuildColumn(stages[col].BackgroundColor, columnOpacity, cardBackground, bucketBackground,
                selectionColor, changeSelectedCard, showSelectedAndBucket: col == selectedColumnIndex);
            Grid.SetColumn(column, col);
            grid.Children.Add(column);
        }

        board.Children.Add(grid);
        return board;
    }

    /// <summary>
    /// A null mode counts as "system", and the value is trimmed and lowercased first, so " Dark "
    /// gives true. Any unrecognized value follows systemIsDark.
    /// </summary>
    public static bool ResolveIsDark(string? themeMode, bool systemIsDark) =>
        (themeMode ?? "system").Trim().ToLowerInvariant() switch
        {
            "light" => false,
            "dark" => true,
            _ => systemIsDark
        };

    /// <summary>
    /// Each column holds a translucent header bar (alpha 90 of 255 over white), then one card. The
    /// selected column adds a selected card and a bucket holding two 12-high cards; every other
    /// column adds two more 16-high cards instead.
    /// </summary>
    private static Border BuildColumn(
        string stageColor,
        double columnOpacity,
        string cardBackground,
        string bucketBackground,
        string? selectionColor,
        bool changeSelectedCard,
        bool showSelectedAndBucket)
    {
        var content = new StackPanel { Spacing = 6, Margin = new Thickness(6, 8, 6, 8) };
        content.Children.Add(new Border
        {
            Height = 8,
            CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        content.Children.Add(CardRect(cardBackground, 16));
        if (showSelectedAndBucket)
        {
            // When changeSelectedCard is true, the selected card is filled with the selection
            // color. Otherwise it keeps the card background and gets a 2-pixel border in the
            // selection color.
            if (changeSelectedCard)
            {
                content.Children.Add(CardRect(selectionColor ?? "#fec33d", 16));
            }
            else
            {
                content.Children.Add(new Border
                {
                    Height = 16,
                    CornerRadius = new CornerRadius(3),
                    Background = BoardColorPalette.BrushOrFallback(cardBackground, "#1c2128"),
                    BorderBrush = BoardColorPalette.BrushOrFallback(selectionColor, "#fec33d"),
                    BorderThickness = new Thickness(2),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                });
            }

            content.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = BoardColorPalette.BrushOrFallback(bucketBackground, "#14191f"),
                Padding = new Thickness(5),
                Child = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        CardRect(cardBackground, 12),
                        CardRect(cardBackground, 12)
                    }
                }
            });
        }
        else
        {
            content.Children.Add(CardRect(cardBackground, 16));
            content.Children.Add(CardRect(cardBackground, 16));
        }

        // columnOpacity applies only to the stage color brush. ClipToBounds keeps the stacked
        // children inside the rounded corners.
        return new Border
        {
            Background = BoardColorPalette.BrushOrFallback(stageColor, "#2b3340", columnOpacity),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = content
        };
    }

    /// <summary>
    /// Draws a stretched, rounded placeholder card of the given height. A color that
    /// BrushOrFallback cannot use gives "#1c2128".
    /// </summary>
    private static Border CardRect(string color, double height) =>
        new()
        {
            Height = height,
            CornerRadius = new CornerRadius(3),
            Background = BoardColorPalette.BrushOrFallback(color, "#1c2128"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

    /// <summary>
    /// Lookup order: the built-in default wallpaper first, then the template directory by bare file
    /// name, then the template directory using the stored relative path, and last the path from the
    /// wallpaper service. For file "img/bg.png" and directory T, it tries T/bg.png before
    /// T/img/bg.png, with forward slashes converted to the platform separator.
    /// </summary>
    private static Bitmap? TryLoadWallpaper(BoardAppearance appearance, string? templateDirectory, BoardWallpaperService wallpapers)
    {
        try
        {
            if (BoardWallpaperService.IsBuiltInDefault(appearance.WallpaperFile))
                return BoardWallpaperService.LoadBuiltInDefaultBitmap();

            // A missing or blank file name means no wallpaper, unless it was already recognized as
            // the built-in default above.
            var file = appearance.WallpaperFile?.Trim();
            if (string.IsNullOrWhiteSpace(file)) return null;

            if (!string.IsNullOrWhiteSpace(templateDirectory))
            {
                var tmplFile = Path.Combine(templateDirectory, Path.GetFileName(file));
                if (File.Exists(tmplFile)) return new Bitmap(tmplFile);

                var local = Path.Combine(templateDirectory, file.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(local)) return new Bitmap(local);
            }

            // The service is called with an empty first argument, and its result is used only when
            // it is non-null and the file exists.
            var abs = wallpapers.ResolveWallpaperAbsolutePath("", file);
            if (abs is not null && File.Exists(abs))
                return new Bitmap(abs);
        }
        catch
        {
            // preview must never throw
        }

        return null;
    }
}
