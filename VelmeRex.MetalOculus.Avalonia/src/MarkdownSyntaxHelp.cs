using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VelmeRex.MetalOculus.Avalonia;

/// <summary>
/// Markdown syntax quick reference shared by markdown editors: a small "?" button at
/// the lower-right of the markdown text area that toggles an inline syntax panel.
/// </summary>
public static class MarkdownSyntaxHelp
{
    /// <summary>
    /// Wraps a markdown edit control with a toggled syntax-help panel (button + panel).
    /// </summary>
    /// <param name="editControl">The markdown text area to wrap.</param>
    /// <param name="scope">
    /// Full reference or a compact help for short bodies such as option descriptions.
    /// </param>
    /// <param name="showHelp">
    /// When true (default), the edit control gets all remaining vertical space so
    /// long bodies are readable without inner scrolling, and the help panel is revealed below it.
    /// Pass false when the edit control must keep its natural height.
    /// </param>
    /// <param name="helpTopPadding">Diameter of the "?" button.</param>
    /// <param name="betweenEditorAndHelp">Optional control shown below the edit control and above syntax help.</param>
    /// <param name="focusTarget">
    /// Control that should receive focus when closing the help via the toggle button (defaults to
    /// <paramref name="editControl"/>). Pass the inner code editor when the wrapped control is a composite.
    /// </param>
    /// <param name="overlayLeft">Puts the "?" at the lower-left corner instead of the lower-right.</param>
    public static Control CreateShell(Control editControl, MarkdownSyntaxHelpScope scope, bool showHelp = true, double helpTopPadding = 22.0, Control? betweenEditorAndHelp = null, Control? focusTarget = null, bool overlayLeft = false)
    {
        // focusTarget defaults to the edit control, so the same control receives F1, loses focus
        // and is refocused.
        ArgumentNullException.ThrowIfNull(editControl);

        var focus = focusTarget ?? editControl;
        // This single flag is shared by the button, F1 and the focus-loss check, so all three see
        // the same state.
        bool open = false;

        //NOTE: the "?" is overlaid on the editor's corner instead of in a row below it, so
        //the editor occupies the full wrapper area.
        var helpButton = CreateHelpButton(helpTopPadding);
        helpButton.HorizontalAlignment = overlayLeft ? global::Avalonia.Layout.HorizontalAlignment.Left : global::Avalonia.Layout.HorizontalAlignment.Right;
        helpButton.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Bottom;
        helpButton.Margin = overlayLeft ? new Thickness(8, 0, 0, 8) : new Thickness(0, 0, 8, 8);
        // The button shares the single grid cell with the editor. The higher ZIndex keeps it drawn
        // and clickable above the text.
        helpButton.ZIndex = 10;
        var shell = new Grid
        {
            Children =
            {
                editControl,
                helpButton
            }
        };

        Control helpRoot = CreateHelpContent(scope);
        // The panel starts hidden. While hidden it takes no layout space.
        helpRoot.IsVisible = false;

        void SetOpen(bool value)
        {
            open = value;
            helpRoot.IsVisible = value;
        }

        void Toggle()
        {
            SetOpen(!open);
        }

        helpButton.Click += (_, args) =>
        {
            // Marking the click handled keeps it from bubbling to the surrounding controls.
            args.Handled = true;
            Toggle();
            // Focus is returned to the editor after the click has finished, so typing continues
            // there instead of in the button.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => focus.Focus(), global::Avalonia.Threading.DispatcherPriority.Input);
        };

        // F1 is caught on the tunnel pass, and even when already handled, so it still toggles when
        // an inner editor consumes the key. It only works while focus is inside this control.
        focus.AddHandler(global::Avalonia.Input.InputElement.KeyDownEvent, (_, args) =>
        {
            if (args.Key != global::Avalonia.Input.Key.F1)
                return;
            args.Handled = true;
            Toggle();
        }, global::Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);

        // The check is posted so the focus manager already reports the newly focused element.
        focus.LostFocus += (_, _) =>
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!open)
                    return;
                if (ShouldRemainOpen(focus, helpRoot, helpButton))
                    return;
                SetOpen(false);
            }, global::Avalonia.Threading.DispatcherPriority.Input);

        if (showHelp)
        {
            // Row 0 is star-sized, so the editor takes all leftover height. The optional control
            // and the help get Auto rows below it.
            string rows = betweenEditorAndHelp is null ? "*,Auto" : "*,Auto,Auto";
            var panel = new Grid
            {
                RowDefinitions = new RowDefinitions(rows),
                Children = { shell }
            };

            // The help always lands in the last row: row 1, or row 2 when the extra control is
            // present.
            int nextRow = 1;
            if (betweenEditorAndHelp is not null)
            {
                Grid.SetRow(betweenEditorAndHelp, nextRow++);
                panel.Children.Add(betweenEditorAndHelp);
            }

            Grid.SetRow(helpRoot, nextRow);
            panel.Children.Add(helpRoot);

            return panel;
        }

        // In a StackPanel the editor keeps its natural height, with a 6-pixel gap between stacked
        // parts.
        var stacked = new StackPanel
        {
            Spacing = 6,
            Children = { shell }
        };
        if (betweenEditorAndHelp is not null)
            stacked.Children.Add(betweenEditorAndHelp);
        stacked.Children.Add(helpRoot);

        return stacked;
    }

    /// <summary>
    /// Small circular "?" toggle button. <paramref name="size"/> is the diameter in device-independent pixels.
    /// </summary>
    public static Button CreateHelpButton(double size = 22)
    {
        // The theme is read once at creation, so a later theme switch does not recolour the
        // button.
        bool dark = Application.Current?.ActualThemeVariant == global::Avalonia.Styling.ThemeVariant.Dark;
        // The glyph is 72% of the button with a floor of 13: size 22 gives 15.84, size 16 gives
        // 13.
        var glyph = new TextBlock
        {
            Text = "?",
            FontSize = Math.Max(13, size * 0.72),
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.Parse(dark ? "#f7f9fc" : "#344054"))
        };

        // MinWidth matches Width so a theme minimum cannot widen it. CornerRadius of half the size
        // makes it a circle.
        var helpButton = new Button
        {
            Width = size,
            MinWidth = size,
            Height = size,
            Padding = new Thickness(0),
            Content = glyph,
            CornerRadius = new CornerRadius(size / 2),
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand),
            Background = new SolidColorBrush(Color.Parse(dark ? "#343d4a" : "#eef2f7")),
            BorderBrush = new SolidColorBrush(Color.Parse(dark ? "#566173" : "#c8d0dc")),
            BorderThickness = new Thickness(1)
        };

        ToolTip.SetTip(helpButton, "Markdown help (F1)");
        return helpButton;
    }

    /// <summary>
    /// Multi-column syntax help panel with monospace reference lines.
    /// </summary>
    public static Control CreateHelpContent(MarkdownSyntaxHelpScope scope)
    {
        bool dark = Application.Current?.ActualThemeVariant == global::Avalonia.Styling.ThemeVariant.Dark;
        var bg = new SolidColorBrush(Color.Parse(dark ? "#1b212b" : "#f5f7fa"));
        var fg = new SolidColorBrush(Color.Parse(dark ? "#a8b1bf" : "#667085"));
        // The border colour is the same in light and dark themes.
        var borderBrush = new SolidColorBrush(Color.Parse("#e6b800"));

        string[][] columns = BuildHelpColumns(scope);

        // A small fixed gap between ALL columns (the last absorbs the remaining width so the
        // panel still fills). This keeps every column tight to its content — no big band of
        // blank space to the right of the longest line.
        var grid = new Grid
        {
            ColumnSpacing = 20
        };

        // Only the last column is star-sized; earlier columns shrink to their widest line.
        for (int index = 0; index < columns.Length; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = index == columns.Length - 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });
        }

        // Compact help keeps each entry on one line; the full reference may wrap in narrow hosts.
        var helpWrap = scope == MarkdownSyntaxHelpScope.CompactOption
            ? TextWrapping.NoWrap
            : TextWrapping.Wrap;

        for (int colIndex = 0; colIndex < columns.Length; colIndex++)
        {
            var panel = new StackPanel { Spacing = 4 };
            foreach (string line in columns[colIndex])
            {
                panel.Children.Add(new TextBlock
                {
                    Text = line,
                    TextWrapping = helpWrap,
                    TextTrimming = TextTrimming.None,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New, monospace"),
                    FontSize = 12,
                    LineHeight = 17,
                    Foreground = fg
                });
            }

            // The panel parts never take keyboard focus, so a click inside them is kept open by
            // the pointer-over check rather than by focus.
            panel.Focusable = false;
            Grid.SetColumn(panel, colIndex);
            grid.Children.Add(panel);
        }
        grid.Focusable = false;

        var border = new Border
        {
            Background = bg,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 2, 0, 0),
            Child = grid
        };
        border.Focusable = false;

        return border;
    }

    private static string[][] BuildHelpColumns(MarkdownSyntaxHelpScope scope)
    {
        // Compact scope gives two columns, full scope gives three.
        if (scope == MarkdownSyntaxHelpScope.CompactOption)
        {
            return new[]
            {
                new[]
                {
                    "*italic* or _italic_",
                    "**bold** or __bold__",
                    "++underline++",
                    "~~strikethrough~~"
                },
                new[]
                {
                    "`inline code`",
                    "* bullet item or - bullet item",
                    "1. numbered item",
                    "- [ ] checkbox or - [x] checked item"
                }
            };
        }

        return new[]
        {
            new[]
            {
                "# Heading 1",
                "## Heading 2",
                "### Heading 3",
                "*italic* / _italic_",
                "**bold** / __bold__",
                "++underline++",
                "~~strikethrough~~",
                "`inline code`"
            },
            new[]
            {
                "* bullet item",
                "- bullet item",
                "1. numbered item",
                "[link text](url)",
                "[local doc](docs/x.md)",
                "> blockquote",
                "---  horizontal rule"
            },
            new[]
            {
                "```",
                "fenced code block",
                "```",
                "| Col A | Col B |",
                "| ----- | ----- |",
                "| cell  | cell  |",
                "![alt](docs/…/image.png)",
                "Ctrl+V paste image → path"
            }
        };
    }

    /// <summary>
    /// The first argument is the focus target, which may be an inner editor rather than the wrapped
    /// control.
    /// </summary>
    private static bool ShouldRemainOpen(Control editControl, Control helpRoot, Control helpButton)
    {
        // If keyboard focus moved into the editor, help content, or the "?" button keep open.
        var top = TopLevel.GetTopLevel(editControl);
        var focused = top?.FocusManager?.GetFocusedElement() as Visual;
        if (focused != null)
        {
            if (IsUnder(editControl, focused) || IsUnder(helpRoot, focused) || IsUnder(helpButton, focused))
                return true;
        }

        // Pointer within the help panel or the "?" button (clicks without preserving focus) keep open.
        try
        {
            // Any failure reading pointer state counts as outside, so the panel closes.
            return helpRoot.IsPointerOver || helpButton.IsPointerOver;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A node counts as under itself, so focus on the ancestor itself matches.
    /// </summary>
    private static bool IsUnder(Visual ancestor, Visual node)
    {
        Visual? current = node;
        while (current != null)
        {
            if (current == ancestor)
                return true;
            current = global::Avalonia.VisualTree.VisualExtensions.GetVisualParent(current);
        }

        return false;
    }
}
