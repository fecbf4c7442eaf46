/*
 * Paints text past a character offset in `OverBrush`. Offsets count from the document start across
 * all lines: with limit 160, a line spanning 150–200 is colored from 160, and later lines are
 * colored whole.
 */
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace VelmeRex.Dodalu.App.Views;

internal sealed class SummaryOverflowColorizer : DocumentColorizingTransformer
{
    private int _limit = 160;
    private IBrush _overBrush = Brushes.IndianRed;

    public int Limit
    {
        get => _limit;
        // Negative limits clamp to 0, which colors all text.
        set => _limit = Math.Max(0, value);
    }

    public IBrush OverBrush
    {
        get => _overBrush;
        set => _overBrush = value ?? Brushes.IndianRed;
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        if (line.EndOffset <= _limit)
            return;

        // A line that starts past the limit is colored from its first character.
        var start = Math.Max(line.Offset, _limit);
        ChangeLinePart(start, line.EndOffset, element =>
        {
            element.TextRunProperties.SetForegroundBrush(_overBrush);
        });
    }
}
