/*
 * Draws a small board preview. Layers are painted in order: a background colour, an optional
 * wallpaper scaled to cover, a dark scrim, and then up to six stage columns with up to five card
 * bars in each. SetBoard stores the state, wallpaper and colour and requests a redraw, and Render
 * reads those fields. With no state, only the backdrop and scrim are drawn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed class BoardThumbnailControl : Control
{
    private DodaluState? _state;
    private Bitmap? _wallpaper;
    private string _backgroundColor = "#1b1f24";

    public void SetBoard(DodaluState state, Bitmap? wallpaper, string? backgroundColor)
    {
        _state = state; _wallpaper = wallpaper;
        // A blank colour falls back to the default. A non-blank string that cannot be parsed is
        // kept here and becomes black in Render through ParseBrush.
        _backgroundColor = string.IsNullOrWhiteSpace(backgroundColor) ? "#1b1f24" : backgroundColor;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        // A zero-size control draws nothing at all.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        var background = ParseBrush(_backgroundColor, Colors.Black);
        context.FillRectangle(background, bounds);

        if (_wallpaper is not null)
        {
            try
            {
                var dest = ComputeCoverRect(bounds, _wallpaper.PixelSize);
                using (context.PushClip(bounds))
                    context.DrawImage(_wallpaper, new Rect(_wallpaper.Size), dest);
            }
            catch { /* image may have failed to decode; fall back to backdrop */ }
        }

        // Light scrim so charts read against busy wallpapers.
        context.FillRectangle(
            new SolidColorBrush(Color.FromArgb(85, 0, 0, 0)), bounds);

        // With no state, only the backdrop and scrim are drawn.
        if (_state is null) return;

        // Stages are ordered by Index, and only the first six get columns.
        var stages = _state.Stages.OrderBy(stage => stage.Index).Take(6).ToArray();
        if (stages.Length == 0) return;

        var padding = Math.Max(10, bounds.Width * 0.06);
        var columnGap = Math.Max(6, bounds.Width * 0.02);
        // For a width of 300 and three stages: padding is max(10, 18) = 18, the gap is max(6, 6) =
        // 6, and each column is (300 − 36 − 12) / 3 = 84 wide.
        var columnWidth = (bounds.Width - padding * 2 - columnGap * (stages.Length - 1)) / stages.Length;
        var chartTop = padding + 8;
        var chartBottom = bounds.Height - padding;
        var chartHeight = chartBottom - chartTop;

        for (var i = 0; i < stages.Length; i++)
        {
            var stage = stages[i];
            var x = padding + i * (columnWidth + columnGap);
            var columnRect = new Rect(x, chartTop, columnWidth, chartHeight);
            var colBrush = ParseBrush(stage.BackgroundColor, Color.Parse("#2b3340"));
            context.FillRectangle(colBrush, columnRect, 6);

            // Mini cards, up to 5.
            var cards = _state.Cards
                .Where(card => !card.IsArchived && string.Equals(card.StageId, stage.Id, StringComparison.OrdinalIgnoreCase))
                .OrderBy(card => card.Index)
                .Take(5)
                .ToArray();
            var cardPadding = Math.Max(4, columnWidth * 0.1);
            // For a height of 200: chartTop is 26 and chartHeight is 156, so a card is max(10,
            // 18.72) = 18.72 high with a gap of 4.68.
            var cardHeight = Math.Max(10, chartHeight * 0.12);
            var cardGap = Math.Max(3, cardHeight * 0.25);
            var cardY = chartTop + cardPadding;
            foreach (var card in cards)
            {
                // Drawing stops when the next card would pass the column bottom minus padding, so
                // short thumbnails can show fewer than five cards.
                if (cardY + cardHeight > chartTop + chartHeight - cardPadding) break;
                var cardRect = new Rect(x + cardPadding, cardY, Math.Max(4, columnWidth - cardPadding * 2), cardHeight);
                context.FillRectangle(new SolidColorBrush(Color.FromArgb(221, 247, 249, 252)), cardRect, 3);
                cardY += cardHeight + cardGap;
            }
        }
    }

    /// <summary>
    /// Scales by the larger of the two ratios so the image covers the bounds, then centres it, and
    /// the caller's clip crops the overflow. For bounds of 300×200 and a 1000×500 image, the scale
    /// is 0.4, giving 400×200 at x = −50. A zero-size source returns the bounds unchanged.
    /// </summary>
    private static Rect ComputeCoverRect(Rect bounds, PixelSize source)
    {
        if (source.Width <= 0 || source.Height <= 0) return bounds;
        var scale = Math.Max(bounds.Width / source.Width, bounds.Height / source.Height);
        var w = source.Width * scale;
        var h = source.Height * scale;
        var x = bounds.X + (bounds.Width - w) / 2;
        var y = bounds.Y + (bounds.Height - h) / 2;
        return new Rect(x, y, w, h);
    }

    /// <summary>
    /// A blank or unparseable string yields the fallback colour.
    /// </summary>
    private static IBrush ParseBrush(string? hex, Color fallback)
    {
        if (!string.IsNullOrWhiteSpace(hex) && Color.TryParse(hex, out var parsed))
            return new SolidColorBrush(parsed);
        return new SolidColorBrush(fallback);
    }
}
