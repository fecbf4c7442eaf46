/*
 * Builds the color part of the board edit flyout. Each appearance color gets a collapsible section
 * with a title, a header swatch and a color picker, and a toggle chooses whether selected cards
 * are filled or only bordered. Every field is kept in _colorFields; a pick marks it touched,
 * refreshes the swatches and schedules a persist. Untouched optional fields show a fallback
 * computed from the current theme, and some fallbacks read other fields, so fields must be added
 * in dependency order. The code also finds an owner window and storage provider when the flyout
 * sits inside a popup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class BoardEditFlyout : UserControl
{
    private static readonly Uri DefaultTileAssetUri = new("avares://Dodalu/Assets/bg_tile.png");

    /// <summary>
    /// Upper-cases only the first character with the invariant culture and leaves the rest as is,
    /// so "stage" becomes "Stage"; null, empty or whitespace input comes back unchanged.
    /// </summary>
    private static string Capitalize(string value) =>
        string.IsNullOrWhiteSpace(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];

    private void BuildColorSections(BoardAppearance appearance)
    {
        // Each fallback is a delegate evaluated on demand, so an untouched field picks up the
        // theme that is active at that moment.
        AddColorField(AppearanceColorId.BoardBackground, "Board Background Color", appearance.BackgroundColor,
            () => IsDark ? "#1b1f24" : "#f5f7fa");
        AddColorField(AppearanceColorId.CardBackground, "Card Background Color", appearance.CardBackgroundColor,
            DefaultCardBackgroundForTheme);
        AddColorField(AppearanceColorId.CardForeground, "Card Foreground Color", appearance.CardForegroundColor,
            DefaultCardForegroundForTheme);
        AddColorField(AppearanceColorId.BucketBackground, "Open Bucket Background Color", appearance.BucketColor,
            DefaultBucketColorForTheme);
        AddColorField(AppearanceColorId.BucketForeground, "Open Bucket Foreground Color", appearance.BucketForegroundColor,
            DefaultCardForegroundForTheme);
        // Must come after BucketBackground, because its fallback looks that field up through
        // Field, which throws if the id was not added yet.
        AddColorField(AppearanceColorId.BucketCardBackground, "Bucket Card Background Color", appearance.BucketCardColor,
            DefaultBucketCardColorForTheme);
        AddColorField(AppearanceColorId.BucketCardForeground, "Bucket Card Foreground Color", appearance.BucketCardForegroundColor,
            DefaultCardForegroundForTheme);
        AddChangeSelectedCardsToggle(appearance.ChangeSelectedCardColors);
        // The initial title depends on the toggle state, which is why the toggle is added just
        // before this field.
        AddColorField(AppearanceColorId.SelectionBackground, SelectionColorTitle(appearance.ChangeSelectedCardColors),
            appearance.SelectionColor, () => "#fec33d");
        AddColorField(AppearanceColorId.SelectionForeground, "Selection Foreground Color",
            appearance.SelectionForegroundColor, DefaultSelectionForegroundForTheme);
        // Runs only after both selection fields exist, since it looks up each of them by id.
        UpdateSelectionColorFields();
    }

    private void AddChangeSelectedCardsToggle(bool enabled)
    {
        // Kept in a field so UpdateSelectionColorFields can read its state later.
        _changeSelectedCardColorsSwitch = new ToggleSwitch
        {
            VerticalAlignment = VerticalAlignment.Center,
            OnContent = "",
            OffContent = "",
        };
        ToolTip.SetTip(_changeSelectedCardColorsSwitch,
            "When on, selected cards use the selection background and foreground colors. When off, they keep card colors and use a selection border.");
        _changeSelectedCardColorsSwitch.IsChecked = enabled;
        _changeSelectedCardColorsSwitch.IsCheckedChanged += (_, _) =>
        {
            // While changes are suppressed, the handler neither updates the selection fields nor
            // persists.
            if (_suppressPersist) return;
            UpdateSelectionColorFields();
            ScheduleAppearancePersist(false);
        };

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(new TextBlock
        {
            Text = "Change color of selected cards",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 16, 0)
        });
        Grid.SetColumn(_changeSelectedCardColorsSwitch, 1);
        row.Children.Add(_changeSelectedCardColorsSwitch);
        _colorSectionsHost.Children.Add(row);
    }

    private void UpdateSelectionColorFields()
    {
        // IsChecked is a nullable bool, so an indeterminate state counts as off.
        var fill = _changeSelectedCardColorsSwitch.IsChecked == true;
        var background = Field(AppearanceColorId.SelectionBackground);
        var foreground = Field(AppearanceColorId.SelectionForeground);
        background.TitleBlock.Text = SelectionColorTitle(fill);
        foreground.Section.IsVisible = fill;
        // Collapsing the hidden section means it reappears closed when the toggle is switched back
        // on.
        if (!fill)
            foreground.Section.IsExpanded = false;
    }

    private static string SelectionColorTitle(bool fill) =>
        fill ? "Selection Background Color" : "Selection Border Color";

    /// <summary>
    /// Uses the selection background's stored value, which is empty while that field is untouched,
    /// plus the same hex the selection background falls back to.
    /// </summary>
    private string DefaultSelectionForegroundForTheme() =>
        BoardColorPalette.ContrastingInkHex(
            StoredColor(Field(AppearanceColorId.SelectionBackground)),
            "#fec33d");

    private void AddColorField(
        AppearanceColorId id,
        string title,
        string stored,
        Func<string> fallback,
        bool optional = true)
    {
        var swatch = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var titleBlock = new TextBlock
        {
            Text = title,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                titleBlock,
                swatch,
            }
        };
        Grid.SetColumn(swatch, 1);

        var picker = new Views.ColorSwatchPicker { Margin = new Thickness(0, 10, 0, 0) };
        picker.ThemeDefault = fallback;
        // A non-optional field always counts as stored; an optional one counts only when its
        // stored text is not blank.
        var hasStoredColor = !optional || !string.IsNullOrWhiteSpace(stored);
        // The picker always receives a concrete color, either the stored one or the current
        // fallback, before an unset field is switched to showing the theme default.
        picker.SelectedColor = string.IsNullOrWhiteSpace(stored) ? fallback() : stored;
        if (!hasStoredColor)
            picker.ShowThemeDefault();

        var section = new Expander
        {
            Classes = { "dodalu-color-section" },
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Header = header,
            Content = picker
        };
        var field = new ColorField(id, section, titleBlock, swatch, picker, fallback, optional, hasStoredColor);
        _colorFields.Add(field);
        _colorSectionsHost.Children.Add(section);
        WireColorSection(field);
    }

    /// <summary>
    /// Linear search over the added fields; Enumerable.First throws InvalidOperationException when
    /// the id is absent.
    /// </summary>
    private ColorField Field(AppearanceColorId id) => _colorFields.First(field => field.Id == id);

    /// <summary>
    /// An empty string means the field has no override; for example, an untouched optional field
    /// returns "" even though its picker shows a color.
    /// </summary>
    private static string StoredColor(ColorField field) =>
        field.Optional && !field.Touched ? "" : field.Picker.SelectedColor;

    private void WireColorSection(ColorField field)
    {
        void persistIfStoredFromPicker()
        {
            // A pick touches the field; showing a theme default (under _suppressPersist) writes nothing.
            if (!_suppressPersist)
                field.Touched = true;
            // Non-optional fields and untouched optional fields never schedule a persist from
            // here.
            if (field.Optional && field.Touched)
            {
                RefreshColorSwatches();
                ScheduleAppearancePersist(false);
            }
        }

        void refreshFromVariant()
        {
            // While the section is expanded its swatch is hidden, so live previews only need to
            // refresh the swatches of collapsed sections.
            if (!field.Section.IsExpanded)
                RefreshColorSwatches();
        }

        field.Section.PropertyChanged += (_, e) =>
        {
            // Expanding or collapsing changes whether this field's swatch is visible.
            if (e.Property == Expander.IsExpandedProperty)
                RefreshColorSwatches();
        };
        field.Picker.LiveColorPreview = _ => refreshFromVariant();
        field.Picker.SelectedColorChanged += (_, _) => persistIfStoredFromPicker();
    }

    private void OnThemeVariantChanged()
    {
        // Unset slots follow the new theme's fallback; stored overrides stay fixed.
        _suppressPersist = true;
        foreach (var field in _colorFields)
        {
            // Touched fields keep their stored override; only fields without one switch to the new
            // default.
            if (field.Optional && !field.Touched)
                field.Picker.ShowThemeDefault();
        }
        _suppressPersist = false;
    }

    private void RefreshColorSwatches()
    {
        foreach (var field in _colorFields)
        {
            // The swatch shows the picker's color; the field's fallback is passed in case that
            // color cannot be turned into a brush.
            field.Swatch.Background = BoardColorPalette.BrushOrFallback(field.Picker.SelectedColor, field.Fallback());
            field.Swatch.BorderBrush = DividerBrush();
            // The swatch is hidden while the section is open, because the picker is visible then.
            field.Swatch.IsVisible = !field.Section.IsExpanded;
        }
    }

    private string DefaultBucketColorForTheme() => IsDark ? "#14191f" : "#e8edf3";
    /// <summary>
    /// A bucket card follows the bucket background override when there is one, otherwise the card
    /// default; in the dark theme with no bucket override this gives "#1c2128".
    /// </summary>
    private string DefaultBucketCardColorForTheme()
    {
        var stored = StoredColor(Field(AppearanceColorId.BucketBackground));
        return string.IsNullOrWhiteSpace(stored) ? DefaultCardBackgroundForTheme() : stored;
    }

    private string DefaultCardBackgroundForTheme() => IsDark ? "#1c2128" : "#ffffff";
    private string DefaultCardForegroundForTheme() => IsDark ? "#f7f9fc" : "#18202b";

    /// <summary>
    /// Reapplies the theme-dependent brushes to the frame and the group borders, then refreshes the
    /// swatches so their borders match the theme.
    /// </summary>
    private void ApplyThemeBrushes()
    {
        _rootBorder.Background = SurfaceBrush();
        _rootBorder.BorderBrush = DividerBrush();
        _stagesGroup.BorderBrush = DividerBrush();
        _cardsGroup.BorderBrush = DividerBrush();
        _effortTrackingGroup.BorderBrush = DividerBrush();
        ApplyActionThumbBrushes();
        RefreshColorSwatches();
    }

    /// <summary>
    /// Counts as dark if either the control's own theme variant or the application's is dark.
    /// </summary>
    private bool IsDark =>
        ActualThemeVariant == ThemeVariant.Dark ||
        Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>
    /// Each call parses the hex and returns a new brush.
    /// </summary>
    private IBrush SurfaceBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#222832" : "#ffffff"));
    private IBrush PrimaryBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#f7f9fc" : "#18202b"));
    private IBrush DividerBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#566173" : "#d8dee8"));
    private IBrush SubtleFillBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#2a323e" : "#e8edf4"));

    private Window? ResolveOwnerWindow()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // Embedded directly in a window, so no popup walk is needed.
        if (topLevel is Window direct)
            return direct;

        var root = topLevel;
        // Inside a flyout the top level is a PopupRoot; the loop climbs nested popups until it
        // reaches a window or runs out of popup roots.
        while (root is PopupRoot popupRoot)
        {
            if (popupRoot.ParentTopLevel is Window owned)
                return owned;
            // The popup's placement target lives in the window that opened it, so that window is
            // used.
            if (popupRoot.Parent is Popup popup && popup.PlacementTarget is { } target)
                return TopLevel.GetTopLevel(target) as Window ?? target.FindAncestorOfType<Window>();
            root = popupRoot.ParentTopLevel;
        }

        // Last resort: a window ancestor, then the main window of a classic desktop lifetime; on
        // any other lifetime the result is null.
        return this.FindAncestorOfType<Window>()
               ?? (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
               ?.MainWindow;
    }

    /// <summary>
    /// Prefers the storage provider of this control's own top level, which may be a popup root,
    /// before falling back to the owner window's.
    /// </summary>
    private IStorageProvider? ResolveStorageProvider() =>
        TopLevel.GetTopLevel(this)?.StorageProvider ?? ResolveOwnerWindow()?.StorageProvider;
}
