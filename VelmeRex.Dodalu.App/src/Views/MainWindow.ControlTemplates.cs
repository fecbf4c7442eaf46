/*
 * Builds, in code, a control theme for a compact horizontal Slider. The theme fixes the slider at
 * 18 pixels high with no padding and binds the template's Track to the slider's Minimum, Maximum,
 * Value and direction. The template is supplied only under the :horizontal pseudo-class. It stacks
 * a thin rail under a Track whose two RepeatButtons get a plain Border template and whose Thumb is
 * drawn as a 12-pixel ellipse. Each part is registered in the name scope under the PART_ names
 * that the Slider looks up when its template is applied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using MarkView.Avalonia;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class MainWindow : Window
{
    private static ControlTheme CreateCompactSliderTheme()
    {
        var theme = new ControlTheme(typeof(Slider));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        theme.Setters.Add(new Setter(Layoutable.MinHeightProperty, 18d));
        theme.Setters.Add(new Setter(Layoutable.HeightProperty, 18d));
        theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)));

        // Nesting plus Template reaches the Track named PART_Track inside this slider's own
        // template, so the bindings land on the Track built below. Value is two-way so that
        // dragging the thumb writes back to the slider.
        var trackStyle = new Style(x => x.Nesting().Template().OfType<Track>().Name("PART_Track"));
        trackStyle.Setters.Add(new Setter(Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty)));
        trackStyle.Setters.Add(new Setter(Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty)));
        trackStyle.Setters.Add(new Setter(Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty) { Mode = BindingMode.TwoWay }));
        trackStyle.Setters.Add(new Setter(Track.IsDirectionReversedProperty, new TemplateBinding(Slider.IsDirectionReversedProperty)));
        theme.Children.Add(trackStyle);

        // No template setter exists outside this style, so a vertical slider gets no template from
        // this theme.
        var horizontalStyle = new Style(x => x.Nesting().Class(":horizontal"));
        horizontalStyle.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Slider>(BuildHorizontalSliderTemplate)));
        theme.Children.Add(horizontalStyle);

        return theme;
    }

    private static Control BuildHorizontalSliderTemplate(Slider slider, INameScope scope)
    {
        var panel = new Panel
        {
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false
        };

        // Added first so it renders behind the Track. The 6-pixel side margins equal half the
        // 12-pixel thumb, so the rail ends under the thumb's centre at Minimum and at Maximum.
        panel.Children.Add(new Border
        {
            Height = 3,
            Margin = new Thickness(6, 0, 6, 0),
            CornerRadius = new CornerRadius(1.5),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0x66A8B1BFu)
        });

        var track = new Track
        {
            Name = "PART_Track",
            Orientation = Orientation.Horizontal,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Registration lets the Slider and the PART_Track style above find this instance.
        scope.Register("PART_Track", track);
        panel.Children.Add(track);

        var decreaseButton = new RepeatButton
        {
            Name = "PART_DecreaseButton",
            Focusable = false,
            IsTabStop = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Template = CreateTransparentButtonTemplate()
        };
        scope.Register("PART_DecreaseButton", decreaseButton);
        // The Track sizes this button to the span between the minimum end and the thumb, and the
        // increase button to the span beyond it, so a click on either side steps the value.
        // Neither button takes focus, which leaves keyboard focus on the slider.
        track.DecreaseButton = decreaseButton;

        var increaseButton = new RepeatButton
        {
            Name = "PART_IncreaseButton",
            Focusable = false,
            IsTabStop = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Template = CreateTransparentButtonTemplate()
        };
        scope.Register("PART_IncreaseButton", increaseButton);
        track.IncreaseButton = increaseButton;

        // Setting MinWidth and MinHeight to 12 as well stops the Track from shrinking the thumb
        // when space is tight.
        var thumb = new Thumb
        {
            Name = "thumb",
            Width = 12,
            Height = 12,
            MinWidth = 12,
            MinHeight = 12,
            Cursor = new Cursor(StandardCursorType.Hand),
            Template = new FuncControlTemplate<Thumb>((_, _) => new Ellipse
            {
                Width = 12,
                Height = 12,
                Fill = new ImmutableSolidColorBrush(0xFFF0B429u)
            })
        };
        scope.Register("thumb", thumb);
        track.Thumb = thumb;

        return panel;
    }

    /// <summary>
    /// Each call returns a new template, one per RepeatButton. Because the Border has a Background
    /// set, the whole button area responds to pointer input even though it has no content.
    /// </summary>
    private static IControlTemplate CreateTransparentButtonTemplate() =>
        new FuncControlTemplate<RepeatButton>((_, _) => new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
        });
}
