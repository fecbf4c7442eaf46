/*
 * Shows a grid of color swatch buttons built from a palette. The grid can start with a
 * theme-default tile and ends with a custom-color button, an "Original color" tile and a "Current
 * color" tile. Each change to SelectedColor or Palette, each theme-variant change and each attach
 * rebuilds the grid from scratch, so the selected border comes only from SelectedColor,
 * _usesThemeDefault and the captured baseline. Swatch clicks either set SelectedColor, which
 * raises SelectedColorChanged through OnPropertyChanged, or, when the color is already selected,
 * raise the event and the live preview directly. The custom button opens a light-dismiss dialog
 * whose last previewed color is committed on close. PickAsync hosts a new picker in a popup and
 * returns the first color chosen, or null when the popup is dismissed.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using static System.Environment;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class ColorSwatchPicker : UserControl
{
    /// <summary>
    /// Null until the constructor finds it after XAML loading, which is why RebuildSwatches returns
    /// early while it is unset.
    /// </summary>
    private readonly UniformGrid _swatchGrid;
    private Button? _customButton;
    private Func<string>? _themeDefault;
    /// <summary>
    /// Set by ShowThemeDefault and SelectThemeDefault, and cleared by SelectSwatch and by a
    /// committed custom color. While it is true, no palette swatch is drawn as selected and the
    /// "Current color" tile is hidden.
    /// </summary>
    private bool _usesThemeDefault;
    /// <summary>
    /// Non-null only while the custom dialog is open. A second click on the custom button completes
    /// this session instead of opening another.
    /// </summary>
    private LightDismissPopupSession<bool>? _customColorSession;
    /// <summary>
    /// Captured once for the picker's lifetime and never reset. It holds the first SelectedColor
    /// seen, either on the first property change or on attach.
    /// </summary>
    private string? _baselineColor;
    private bool _baselineCaptured;

    /// <summary>
    /// Ignore the custom swatch reopen that follows a light-dismiss close, so popover-toggling
    /// does not reopen the full picker.
    /// </summary>
    private const int CustomToggleQuietMs = 450;
    /// <summary>
    /// long.MinValue means no close has been noted yet. WasCustomToggleClosedRecently checks for it
    /// before subtracting, since TickCount64 minus long.MinValue would overflow.
    /// </summary>
    private long _customToggleClosedAt = long.MinValue;

    /// <summary>
    /// OneWay by default, so the picker does not write back to a bound source. Hosts learn of
    /// choices through SelectedColorChanged.
    /// </summary>
    public static readonly StyledProperty<string> SelectedColorProperty =
        AvaloniaProperty.Register<ColorSwatchPicker, string>(
            nameof(SelectedColor),
            BoardColorPalette.DarkSwatches[0],
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// The default is matched by reference in IsThemeBoardPalette, so EffectivePalette swaps in the
    /// list for the ambient theme.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<string>> PaletteProperty =
        AvaloniaProperty.Register<ColorSwatchPicker, IReadOnlyList<string>>(
            nameof(Palette),
            BoardColorPalette.DarkSwatches,
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public ColorSwatchPicker()
    {
        AvaloniaXamlLoader.Load(this);
        _swatchGrid = this.FindControl<UniformGrid>("SwatchGrid")!;
        // Rebuilt on theme change because EffectivePalette and the border brushes depend on
        // IsDark.
        ActualThemeVariantChanged += (_, _) => RebuildSwatches();
        AttachedToVisualTree += (_, _) =>
        {
            // Attach also captures the baseline, because a picker whose SelectedColor never leaves
            // its default gets no property change to capture it.
            CaptureBaselineIfNeeded();
            RebuildSwatches();
        };
        RebuildSwatches();
    }

    public string SelectedColor
    {
        get => GetValue(SelectedColorProperty);
        // Bindings and SetValue bypass this setter, so OnPropertyChanged normalizes again.
        set => SetValue(SelectedColorProperty, Normalize(value));
    }

    public IReadOnlyList<string> Palette
    {
        get => GetValue(PaletteProperty);
        // A null or empty list falls back to DarkSwatches, which keeps Normalize's first-entry
        // fallback meaningful.
        set => SetValue(PaletteProperty, value is { Count: > 0 } ? value : BoardColorPalette.DarkSwatches);
    }

    public event EventHandler<string>? SelectedColorChanged;

    /// <summary>
    /// Optional first swatch: the theme's natural default for this role. When set, it is always the
    /// top-left swatch.
    /// </summary>
    public Func<string>? ThemeDefault
    {
        get => _themeDefault;
        set
        {
            _themeDefault = value;
            RebuildSwatches();
        }
    }

    /// <summary>
    /// True only while the user has explicitly selected the theme-default swatch.
    /// </summary>
    public bool UsesThemeDefault => _usesThemeDefault;

    /// <summary>
    /// Select the theme-default swatch programmatically.
    /// </summary>
    public void ShowThemeDefault()
    {
        // Unlike SelectThemeDefault, an unchanged color here only redraws. No preview or
        // SelectedColorChanged is raised for this programmatic call.
        if (ThemeDefault is null)
        {
            return;
        }

        _usesThemeDefault = true;
        var hex = Normalize(ThemeDefault());
        if (string.Equals(SelectedColor, hex, StringComparison.OrdinalIgnoreCase))
        {
            RebuildSwatches();
        }
        else
        {
            SelectedColor = hex;
        }
    }

    /// <summary>
    /// Receives colors being previewed (re-selected swatches, custom-color changes and the revert
    /// to the initial color), so the host can show them before the model color is committed.
    /// </summary>
    public Action<string>? LiveColorPreview { get; set; }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == PaletteProperty)
        {
            RebuildSwatches();
            return;
        }

        if (change.Property != SelectedColorProperty)
        {
            return;
        }

        var value = change.GetNewValue<string>();
        var normalized = Normalize(value);
        // If the value changes when normalized (trimmed or blank), it is written back and the
        // method returns. The write re-enters with an already-normalized value, so the event fires
        // once. Example: " #a1b2c3 " re-enters as "#a1b2c3", passes this check and is announced.
        if (!string.Equals(normalized, value, StringComparison.Ordinal))
        {
            SetCurrentValue(SelectedColorProperty, normalized);
            return;
        }

        // The first effective value becomes the baseline, before the rebuild that may pin it as
        // "Original color".
        CaptureBaselineIfNeeded(normalized);
        RebuildSwatches();
        // Raised for every effective change, programmatic ones included. OpenCustomColorAsync and
        // PickAsync both close their sessions on this event.
        SelectedColorChanged?.Invoke(this, normalized);
    }

    private void CaptureBaselineIfNeeded(string? candidate = null)
    {
        if (_baselineCaptured)
        {
            return;
        }

        _baselineColor = Normalize(candidate ?? SelectedColor);
        _baselineCaptured = true;
    }

    /// <summary>
    /// Case-insensitive, so "#ABC" and "#abc" count as the same palette entry.
    /// </summary>
    private bool IsInPalette(string hex)
        => EffectivePalette.Any(item => string.Equals(item, hex, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Theme-variant static boards always use the ambient theme, even if the picker was first
    /// attached while the opposite theme was active.
    /// </summary>
    private IReadOnlyList<string> EffectivePalette
    {
        get
        {
            var palette = Palette;
            return IsThemeBoardPalette(palette)
                ? BoardColorPalette.ForTheme(IsDark)
                : palette;
        }
    }

    /// <summary>
    /// Only these exact list instances are treated as theme lists. A copy with the same contents is
    /// used as a custom palette and is not swapped.
    /// </summary>
    private static bool IsThemeBoardPalette(IReadOnlyList<string> palette)
        => ReferenceEquals(palette, BoardColorPalette.DarkSwatches)
            || ReferenceEquals(palette, BoardColorPalette.LightSwatches)
            || ReferenceEquals(palette, BoardColorPalette.Swatches);

    private void RebuildSwatches()
    {
        if (_swatchGrid is null)
        {
            return;
        }

        // The color is read once, so every tile built in this pass compares against the same
        // value.
        var selectedColor = SelectedColor;
        _swatchGrid.Children.Clear();

        if (ThemeDefault is not null)
        {
            var themeDefaultButton = CreateThemeDefaultButton();
            themeDefaultButton.Click += (_, _) => SelectThemeDefault();
            _swatchGrid.Children.Add(themeDefaultButton);
        }

        // Each palette color is copied into its own local so every click handler selects its own
        // swatch.
        foreach (var item in EffectivePalette)
        {
            var color = item;
            var button = CreateSwatchButton(color, false, selectedColor);
            button.Click += (_, _) => SelectSwatch(color);
            _swatchGrid.Children.Add(button);
        }

        // Passing isCustom means this button is never drawn as selected. It shows text and keeps a
        // fixed thick border.
        var customButton = CreateSwatchButton(selectedColor, true, selectedColor);
        _customButton = customButton;
        customButton.Click += (_, args) =>
        {
            // Handled stops the click from bubbling to hosts that might react to it as well.
            args.Handled = true;
            if (_customColorSession is not null)
            {
                // Clicking the custom button while its dialog is open closes the dialog with a
                // true result, which commits the previewed color. The close is noted so a
                // follow-up click is ignored.
                NoteCustomToggleClosed();
                _customColorSession.Complete(true);
                return;
            }

            // A light-dismiss caused by pressing this same button would otherwise be followed by
            // its click reopening the dialog.
            if (WasCustomToggleClosedRecently())
            {
                return;
            }

            // Not awaited. OpenCustomColorAsync clears the session and notes the close in its own
            // finally block.
            _ = OpenCustomColorAsync();
        };
        _swatchGrid.Children.Add(customButton);

        // Pin the pre-editor color so the user can always restore the original value, even after
        // cycling through many swatches. Hidden once it matches a palette entry.
        if (_baselineCaptured
            && !string.IsNullOrWhiteSpace(_baselineColor)
            && !IsInPalette(_baselineColor))
        {
            var baseline = _baselineColor!;
            var baselineButton = CreateSwatchButton(baseline, false, selectedColor);
            ToolTip.SetTip(baselineButton, "Original color");
            baselineButton.Click += (_, _) => SelectSwatch(baseline);
            _swatchGrid.Children.Add(baselineButton);
        }

        // An off-palette selection gets its own selected tile unless the baseline tile already
        // shows it. Example: baseline off-palette, then a custom pick of another off-palette
        // color; the grid ends with the baseline tile followed by a selected "Current color" tile.
        if (!_usesThemeDefault && !IsInPalette(selectedColor))
        {
            if (_baselineColor is null
                || !string.Equals(selectedColor, _baselineColor, StringComparison.OrdinalIgnoreCase))
            {
                var working = selectedColor;
                var workingButton = CreateSwatchButton(working, false, selectedColor);
                ToolTip.SetTip(workingButton, "Current color");
                workingButton.Click += (_, _) => SelectSwatch(working);
                _swatchGrid.Children.Add(workingButton);
            }
        }
    }

    /// <summary>
    /// When the color is unchanged, SelectedColor raises no property change, so preview and event
    /// are raised by hand. This lets the host record the theme-default choice.
    /// </summary>
    private void SelectThemeDefault()
    {
        if (ThemeDefault is null)
        {
            return;
        }

        _usesThemeDefault = true;
        var hex = Normalize(ThemeDefault());
        if (string.Equals(SelectedColor, hex, StringComparison.OrdinalIgnoreCase))
        {
            LiveColorPreview?.Invoke(hex);
            SelectedColorChanged?.Invoke(this, hex);
            RebuildSwatches();
        }
        else
        {
            SelectedColor = hex;
        }
    }

    private void SelectSwatch(string hex)
    {
        // Cleared before the value changes so the rebuild triggered by the change draws this
        // swatch as selected.
        _usesThemeDefault = false;
        var normalized = Normalize(hex);
        if (string.Equals(SelectedColor, normalized, StringComparison.OrdinalIgnoreCase))
        {
            LiveColorPreview?.Invoke(normalized);
            SelectedColorChanged?.Invoke(this, normalized);
            RebuildSwatches();
        }
        else
        {
            SelectedColor = normalized;
        }
    }

    private async Task OpenCustomColorAsync()
    {
        if (_customColorSession is not null)
        {
            return;
        }

        // Without a resolvable window no popup can be shown, so the click does nothing.
        var owner = ResolveOwnerWindow(this);
        if (owner is null)
        {
            return;
        }

        var initial = SelectedColor;
        string current = initial;
        var preview = LiveColorPreview;
        // Turned off when a SelectedColorChanged arrives during the session, such as a palette
        // swatch clicked while the dialog is open. That selection then wins over the dialog's
        // preview.
        var commitCustomPreview = true;

        try
        {
            // Every dialog change updates current and is forwarded to the host's preview, without
            // touching SelectedColor until close.
            var dialog = new CustomColorPickerDialog(initial, hex =>
            {
                current = hex;
                preview?.Invoke(hex);
            });

            // dismissResult true means a light-dismiss also ends with true, so clicking away keeps
            // the previewed color.
            var session = LightDismissPopupHelper.ShowNearAsync<bool>(owner, this, dialog, dismissResult: true, minWidth: 360, minHeight: 360);
            _customColorSession = session;
            void OnSelectedColorChanged(object? sender, string hex)
            {
                commitCustomPreview = false;
                current = hex;
                session.Complete(true);
            }

            SelectedColorChanged += OnSelectedColorChanged;

            try
            {
                await session.Task;
            }
            finally
            {
                // Unsubscribed in finally so the handler never outlives its session.
                SelectedColorChanged -= OnSelectedColorChanged;
            }

            if (commitCustomPreview)
            {
                _usesThemeDefault = false;
                // A blank result leaves SelectedColor alone and restores the host's preview to the
                // color the dialog opened with.
                if (!string.IsNullOrWhiteSpace(current))
                {
                    SelectedColor = current;
                }
                else
                {
                    preview?.Invoke(initial);
                }
            }
        }
        finally
        {
            // Cleared even if the dialog throws, so the custom button can open a new session
            // afterwards. The close is noted here too, so the click that light-dismissed the
            // dialog from the custom button does not reopen it.
            _customColorSession = null;
            NoteCustomToggleClosed();
        }
    }

    public static async Task<string?> PickAsync(Window owner, Control launcher, string selectedColor,
        IReadOnlyList<string>? palette = null, Action<string>? livePreview = null,
        Action<LightDismissPopupSession<bool>>? onSessionOpened = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(launcher);

        string? picked = null;
        // SelectedColor is set in the initializer before the handler is attached, so the change it
        // raises cannot complete the session at once.
        var picker = new ColorSwatchPicker
        {
            Palette = palette is { Count: > 0 }
                ? palette
                : BoardColorPalette.TagSwatches,
            SelectedColor = selectedColor,
            Width = 320,
            LiveColorPreview = livePreview
        };

        // The owner's theme is used, falling back to the application's when the owner reports
        // none.
        var isDark = owner.ActualThemeVariant == ThemeVariant.Dark
            || (owner.ActualThemeVariant is null && Application.Current?.ActualThemeVariant == ThemeVariant.Dark);
        var surface = new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.Parse(isDark ? "#222832" : "#ffffff")),
            BorderBrush = new SolidColorBrush(Color.Parse(isDark ? "#566173" : "#cfd6e1")),
            BorderThickness = new Thickness(1),
            Child = picker
        };

        // dismissResult false makes clicking outside return null. onSessionOpened lets the caller
        // complete or close the session itself.
        var session = LightDismissPopupHelper.ShowNearAsync<bool>(owner, launcher, surface, dismissResult: false, minWidth: 320, minHeight: 80);
        onSessionOpened?.Invoke(session);
        void OnSelectedColorChanged(object? sender, string color)
        {
            picked = color;
            session.Complete(true);
        }

        picker.SelectedColorChanged += OnSelectedColorChanged;

        try
        {
            // If the session completes with true but no selection event came, as when the caller
            // completes it, the picker's current color is returned.
            return await session.Task ? picked ?? picker.SelectedColor : null;
        }
        finally
        {
            picker.SelectedColorChanged -= OnSelectedColorChanged;
        }
    }

    private void NoteCustomToggleClosed()
        => _customToggleClosedAt = TickCount64;

    /// <summary>
    /// Elapsed must be non-negative and below CustomToggleQuietMs to count as recent. For example,
    /// a close at 1000 and a click at 1300 gives 300, so the click is ignored.
    /// </summary>
    private bool WasCustomToggleClosedRecently()
    {
        if (_customToggleClosedAt == long.MinValue)
        {
            return false;
        }

        var elapsed = TickCount64 - _customToggleClosedAt;
        return elapsed >= 0 && elapsed < CustomToggleQuietMs;
    }

    private static Window? ResolveOwnerWindow(Control control)
    {
        var topLevel = TopLevel.GetTopLevel(control);
        if (topLevel is Window window)
        {
            return window;
        }

        // Walk popup chains: prefer PopupRoot.ParentTopLevel, otherwise resolve the window
        // through the popup's PlacementTarget.
        TopLevel? walk = topLevel;
        // A control inside nested popups climbs through each PopupRoot's ParentTopLevel until it
        // reaches a window or a placement target.
        while (walk is PopupRoot popupRoot)
        {
            if (popupRoot.ParentTopLevel is Window viaParentTopLevel)
            {
                return viaParentTopLevel;
            }

            if (popupRoot.Parent is Popup popup && popup.PlacementTarget is { } target)
            {
                // The placement target's own top level is preferred, and its window ancestors are
                // searched only when that is not a window.
                return TopLevel.GetTopLevel(target) as Window
                    ?? target.FindAncestorOfType<Window>(includeSelf: false);
            }

            walk = popupRoot.ParentTopLevel;
        }

        if (topLevel is WindowBase { Owner: Window owned })
        {
            return owned;
        }

        // Final fallbacks, in order: a visual ancestor window, the last active desktop window,
        // then the main window. Outside a classic desktop lifetime these give null.
        return control.FindAncestorOfType<Window>(includeSelf: false)
            ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.OfType<Window>().LastOrDefault(candidate => candidate.IsActive)
            ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }

    private Button CreateThemeDefaultButton()
    {
        // Called only when ThemeDefault is set. The theme color is re-read on every rebuild, so a
        // delegate that depends on the current theme stays current.
        var themeHex = Normalize(ThemeDefault?.Invoke());
        var isSelected = _usesThemeDefault;
        var fill = BoardColorPalette.BrushOrFallback(themeHex, "#2b3340");
        var content = new Grid
        {
            Children =
            {
                new Border
                {
                    Background = fill,
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(4)
                },
                new TextBlock
                {
                    Text = "Theme",
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = BoardColorPalette.ContrastingInk(themeHex),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false
                }
            }
        };

        var button = new Button
        {
            Width = 72,
            Height = 40,
            Margin = new Thickness(4),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(isSelected ? 2 : 1),
            BorderBrush = isSelected
                ? new SolidColorBrush(Color.Parse("#4c8bf5"))
                : new SolidColorBrush(Color.Parse(IsDark ? "#566173" : "#cfd6e1")),
            Content = content,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        ToolTip.SetTip(button, "Reset to theme default");
        AutomationProperties.SetName(button, "Theme default");
        return button;
    }

    private Button CreateSwatchButton(string hex, bool isCustom, string selectedColor)
    {
        // A swatch is selected only when it is not the custom button, the theme default is not
        // active, and its color matches case-insensitively.
        var isSelected = !isCustom && !_usesThemeDefault
            && string.Equals(selectedColor, hex, StringComparison.OrdinalIgnoreCase);
        Control content;
        if (!isCustom)
        {
            content = new Border
            {
                Background = BoardColorPalette.BrushOrFallback(hex, "#2b3340"),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(4)
            };
        }
        else
        {
            content = new TextBlock
            {
                Text = "Custom…",
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        var button = new Button
        {
            Width = 72,
            Height = 40,
            Margin = new Thickness(4),
            Padding = isCustom ? new Thickness(4) : new Thickness(0),
            BorderThickness = new Thickness(isSelected || isCustom ? 2 : 1),
            BorderBrush = isSelected
                ? new SolidColorBrush(Color.Parse("#4c8bf5"))
                : new SolidColorBrush(Color.Parse(IsDark ? "#566173" : "#cfd6e1")),
            Content = content,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };

        return button;
    }

    private bool IsDark => ActualThemeVariant == ThemeVariant.Dark;

    private string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            // A blank value becomes the first entry of the effective palette. The theme list is
            // used if a palette set through SetValue is empty. Only trimming is applied and case
            // is kept, which is why comparisons elsewhere ignore case.
            return EffectivePalette.FirstOrDefault() ?? BoardColorPalette.ForTheme(IsDark)[0];
        }

        return value.Trim();
    }
}
