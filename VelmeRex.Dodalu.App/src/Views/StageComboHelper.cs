/*
 * Turns an ordinary `Button` into a stage picker. `Populate` sorts and copies the stages, stores a
 * `StagePickerState` in the button's `Tag`, styles the button, and wires its click. A click opens
 * a light-dismiss popup that lists stage chips. Picking a row updates `Selected`, redraws the
 * closed chip, closes the popup, and calls `OnChanged` only when the stage id really changed. A
 * second click while the popup is open closes it instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

internal static class StageComboHelper
{
    private const string ChevronDownPath = "M7.41 8.59 L12 13.17 L16.59 8.59 L18 10 L12 16 L6 10 Z";

    public static int Populate(Button box, IEnumerable<StageDefinition> stages, string? selectedStageId, Action? onChanged = null)
    {
        // Stages are sorted by `Index` and copied through `Clone`, so the picker keeps its own
        // instances, separate from the caller's objects.
        var list = (stages ?? Array.Empty<StageDefinition>())
            .OrderBy(stage => stage.Index)
            .Select(Clone)
            .ToList();
        var selected = list.FirstOrDefault(stage => string.Equals(stage.Id, selectedStageId, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault();
        var state = new StagePickerState { Stages = list, Selected = selected, OnChanged = onChanged };
        // `Tag` carries all picker state; `SelectedStageId`, `RefreshDisplay` and the click
        // handler read it back and ignore buttons without it.
        box.Tag = state;
        box.IsEnabled = list.Count > 0;
        box.Cursor = new Cursor(StandardCursorType.Hand);
        box.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        box.VerticalContentAlignment = VerticalAlignment.Stretch;
        box.Padding = new Thickness(2);
        box.MinHeight = 36;
        box.Background = Brushes.Transparent;
        box.BorderThickness = new Thickness(0);
        // Removing before adding keeps exactly one handler when `Populate` runs again on the same
        // button.
        box.Click -= OnStageBoxClick;
        box.Click += OnStageBoxClick;
        RefreshDisplay(box);
        return list.Count;
    }

    public static string? SelectedStageId(Button box)
        => box.Tag is StagePickerState state ? state.Selected?.Id : null;

    public static void RefreshDisplay(Button box)
    {
        if (box.Tag is not StagePickerState state)
            return;

        box.Content = CreateClosedContent(state.Selected, IsDark(box));
    }

    private static async void OnStageBoxClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button box || box.Tag is not StagePickerState state || state.Stages.Count == 0)
            return;

        e.Handled = true;

        // The open popup's session is still stored here, so this click completes it with false and
        // returns rather than opening a second popup.
        if (state.Session is not null)
        {
            state.Session.Complete(false);
            return;
        }

        var owner = ResolveOwnerWindow(box);
        if (owner is null)
            return;

        var content = BuildStageList(box, state);
        // The popup width is the button width with a floor of 240: a 300-wide button gives 300, a
        // 180-wide one gives 240, and an unmeasured button (width 0) gives 240.
        var session = LightDismissPopupHelper.ShowNearAsync(owner, box, content, false, Math.Max(240, box.Bounds.Width > 0 ? box.Bounds.Width : 240), 80);
        state.Session = session;
        try
        {
            await session.Task;
        }
        finally
        {
            // The reference check leaves any other session in the field untouched. Clearing it
            // lets the next click open the list again.
            if (ReferenceEquals(state.Session, session))
                state.Session = null;
        }
    }

    private static Control BuildStageList(Button box, StagePickerState state)
    {
        var dark = IsDark(box);
        var list = new StackPanel { Spacing = 6 };
        foreach (var stage in state.Stages)
        {
            var captured = stage;
            var row = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = CreateStageChip(captured, false),
            };
            row.Click += (_, args) =>
            {
                args.Handled = true;
                // The old id is read before `Selected` is overwritten, so the comparison below can
                // tell whether the pick changed anything.
                var previousId = state.Selected?.Id;
                state.Selected = captured;
                RefreshDisplay(box);
                state.Session?.Complete(true);
                // Picking the stage that is already selected still closes the popup but skips
                // `OnChanged`.
                if (!string.Equals(previousId, captured.Id, StringComparison.OrdinalIgnoreCase))
                    state.OnChanged?.Invoke();
            };
            list.Children.Add(row);
        }

        var border = new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
        };
        border.Background = new SolidColorBrush(Color.Parse(dark ? "#222832" : "#ffffff"));
        border.BorderBrush = new SolidColorBrush(Color.Parse(dark ? "#566173" : "#d8dee8"));
        // The list is capped at 280 high with vertical scrolling. Horizontal scrolling is disabled
        // so the chips take the popup width and trim long titles.
        border.Child = new ScrollViewer
        {
            MaxHeight = 280,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = list,
        };
        return border;
    }

    /// <summary>
    /// Lays the chevron over the right end of the chip in a single-cell `Grid`. The chevron ignores
    /// hit testing, so clicks reach the button.
    /// </summary>
    private static Control CreateClosedContent(StageDefinition? stage, bool dark)
    {
        var chip = CreateStageChip(stage, true);
        var chevron = new PathIcon
        {
            Data = Geometry.Parse(ChevronDownPath),
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 8, 0),
            Foreground = stage is not null
                ? BoardColorPalette.ContrastingInk(string.IsNullOrWhiteSpace(stage.BackgroundColor) ? "#2b3340" : stage.BackgroundColor, "#64b5f6")
                : new SolidColorBrush(Color.Parse(dark ? "#a8b1bf" : "#667085")),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsHitTestVisible = false,
        };

        var surface = new Grid();
        surface.Children.Add(chip);
        surface.Children.Add(chevron);
        return surface;
    }

    /// <summary>
    /// Read-only chip for display elsewhere. It is excluded from hit testing, so pointer input goes
    /// to the surrounding control.
    /// </summary>
    public static Control CreateStageChip(StageDefinition? stage)
    {
        var chip = CreateStageChip(stage, false);
        chip.IsHitTestVisible = false;
        return chip;
    }

    private static Control CreateStageChip(StageDefinition? stage, bool padRightForChevron)
    {
        // A null stage or a blank color falls back to `#2b3340`, and a null stage is titled
        // "Stage".
        var color = stage is null || string.IsNullOrWhiteSpace(stage.BackgroundColor)
            ? "#2b3340"
            : stage.BackgroundColor;
        var title = stage is null ? "Stage" : BoardColorPalette.DisplayStageTitle(stage.Title);
        var nameBlock = new TextBlock
        {
            Text = title,
            Foreground = BoardColorPalette.ContrastingInk(color, "#64b5f6"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        return new Border
        {
            Background = BoardColorPalette.BrushOrFallback(color, "#2b3340", 1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 6, padRightForChevron ? 4 : 10, 6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = nameBlock,
        };
    }

    /// <summary>
    /// Tries the control's top level if it is a `Window`, then an ancestor `Window`, then the
    /// desktop lifetime's main window. If all of these are null, the click does nothing.
    /// </summary>
    private static Window? ResolveOwnerWindow(Visual visual)
    {
        return TopLevel.GetTopLevel(visual) as Window
            ?? visual.FindAncestorOfType<Window>()
            ?? (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }

    private static bool IsDark(StyledElement element)
        => element.ActualThemeVariant == ThemeVariant.Dark;

    private static StageDefinition Clone(StageDefinition stage) => new()
    {
        Id = stage.Id,
        Title = stage.Title,
        Index = stage.Index,
        BackgroundColor = stage.BackgroundColor,
        Width = stage.Width,
    };

    /// <summary>
    /// One instance per populated button. `Session` is non-null from opening the popup until its
    /// task finishes.
    /// </summary>
    private sealed class StagePickerState
    {
        public required List<StageDefinition> Stages { get; init; }
        public StageDefinition? Selected { get; set; }
        public Action? OnChanged { get; init; }
        public LightDismissPopupSession<bool>? Session { get; set; }
    }
}
