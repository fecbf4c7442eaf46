using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// Picture-style desktop wallpaper: the decoded bitmap is treated as one tile
/// and the control repeats that tile across its bounds. Seamless only when the
/// picture itself tiles seamlessly.
/// </summary>
public sealed class TiledWallpaperControl : Control
{
    private Bitmap? _bitmap;

    public TiledWallpaperControl()
    {
        // Input passes through to the content drawn above the wallpaper.
        IsHitTestVisible = false;
        // No interpolation, so tile edges are not blended with neighbouring pixels.
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.None);
        SizeChanged += (_, _) => InvalidateVisual();
    }

    public void SetBitmap(Bitmap? bitmap)
    {
        _bitmap = bitmap;
        IsVisible = bitmap is not null;
        InvalidateVisual();
    }

    /// <summary>Overlap (in DIP) so rounding can't leave a sub-pixel seam line.</summary>
    private const double TileOverlapDip = 1.0;

    public override void Render(DrawingContext context)
    {
        if (_bitmap is null)
            return;

        // A floor of 1 keeps the division below from yielding infinity for an empty bitmap.
        var tileWidth = Math.Max(1, _bitmap.Size.Width);
        var tileHeight = Math.Max(1, _bitmap.Size.Height);
        var size = Bounds.Size;
        var sourceRect = new Rect(_bitmap.Size);

        // Counts round up, so a 1000-wide control with 256-wide tiles gets 4 columns; the last one
        // is cut at the edge by the clip.
        var columns = Math.Max(1, (int)Math.Ceiling(size.Width / tileWidth));
        var rows = Math.Max(1, (int)Math.Ceiling(size.Height / tileHeight));
        using var clip = context.PushClip(new Rect(size));
        for (var row = 0; row < rows; row++)
        for (var column = 0; column < columns; column++)
        {
            var x = column * tileWidth;
            var y = row * tileHeight;
            // Each tile reaches 1 DIP into the next one, which is drawn over it.
            context.DrawImage(_bitmap, sourceRect, new Rect(x, y, tileWidth + TileOverlapDip, tileHeight + TileOverlapDip));
        }
    }
}
