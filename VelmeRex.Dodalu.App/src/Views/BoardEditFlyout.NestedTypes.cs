/*
 * Helper types for the board edit flyout: an enum naming the colours the appearance editor can
 * set, a value and label pair for mode choices, and a holder that groups the controls and settings
 * for one colour. ColorField ties a colour id to its expander section, title text, swatch border
 * and picker, so one object carries everything about that colour.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using VelmeRex.Dodalu.App;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class BoardEditFlyout : UserControl
{
    private enum AppearanceColorId
    {
        BoardBackground,
        CardBackground,
        CardForeground,
        SelectionBackground,
        SelectionForeground,
        BucketBackground,
        BucketForeground,
        BucketCardBackground,
        BucketCardForeground,
    }

    private sealed record ModeOption(string Value, string Label)
    {
        /// <summary>
        /// Returning Label replaces the record's generated ToString, which would print both
        /// properties, so a control that shows items through ToString displays only the label.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed class ColorField
    {
        public ColorField(
            AppearanceColorId id,
            Expander section,
            TextBlock titleBlock,
            Border swatch,
            ColorSwatchPicker picker,
            Func<string> fallback,
            bool optional,
            bool touched)
        {
            Id = id;
            Section = section;
            TitleBlock = titleBlock;
            Swatch = swatch;
            Picker = picker;
            Fallback = fallback;
            Optional = optional;
            Touched = touched;
        }

        public AppearanceColorId Id { get; }
        public Expander Section { get; }
        public TextBlock TitleBlock { get; }
        public Border Swatch { get; }
        public ColorSwatchPicker Picker { get; }
        /// <summary>
        /// Held as a function, so the fallback colour string is produced each time it is called
        /// rather than fixed when the field is built.
        /// </summary>
        public Func<string> Fallback { get; }
        public bool Optional { get; }
        /// <summary>
        /// Touched is the only settable property; every other member is fixed by the constructor.
        /// </summary>
        public bool Touched { get; set; }
    }
}
