/*
 * A modal confirmation window that returns whether the user confirmed and whether its optional
 * check box was ticked. The public static entry points all funnel into ShowDetailedAsync, which
 * builds the dialog through the private constructor and hands it to DialogPlacementHelper for
 * positioning and display. The Confirm and Cancel buttons close the window with a
 * ConfirmDialogResult that records the check box state at the moment of the click. Colours are
 * code-built brushes, so they are reapplied whenever the theme variant changes.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using VelmeRex.Dodalu.App.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed record ColumnLiveEditPatch(string Title, string BackgroundColor, int Width);

/// <summary>
/// Result of the confirmation dialog: whether it was confirmed and whether
/// its optional check box was ticked.
/// </summary>
public sealed record ConfirmDialogResult(bool Confirmed, bool OptionChecked);

public sealed partial class ConfirmDialog : Window
{
    /// <summary>
    /// These are resolved by name in the constructor; the null-forgiving operator means a name
    /// missing from the XAML leaves a null field that fails only on first use.
    /// </summary>
    private readonly Border _dialogRoot;
    private readonly TextBlock _messageText;
    private readonly StackPanel _optionPanel;
    private readonly CheckBox _optionCheckBox;
    private readonly TextBlock _optionDetailText;
    private readonly Button _confirmButton;
    private readonly Button _cancelButton;

    public ConfirmDialog()
    {
        // Loading the XAML must come before the FindControl lookups, otherwise none of the named
        // controls exist yet.
        InitializeComponent();

        _dialogRoot = this.FindControl<Border>("DialogRoot")!;
        _messageText = this.FindControl<TextBlock>("MessageText")!;
        _optionPanel = this.FindControl<StackPanel>("OptionPanel")!;
        _optionCheckBox = this.FindControl<CheckBox>("OptionCheckBox")!;
        _optionDetailText = this.FindControl<TextBlock>("OptionDetailText")!;
        _confirmButton = this.FindControl<Button>("ConfirmButton")!;
        _cancelButton = this.FindControl<Button>("CancelButton")!;

        // The result is built when the button is clicked, so it captures the check box as the user
        // left it, not as it was initially set.
        _confirmButton.Click += (_, _) => Close(BuildResult(true));
        _cancelButton.Click += (_, _) => Close(BuildResult(false));

        // The brushes are plain objects rather than theme resources, so they are rebuilt on every
        // theme change; the direct call covers the theme in effect at construction.
        ActualThemeVariantChanged += (_, _) => ApplyThemeBrushes();
        ApplyThemeBrushes();
    }

    /// <summary>
    /// Chaining to this() guarantees the controls and click handlers exist before any text is
    /// assigned below.
    /// </summary>
    private ConfirmDialog(
        string title,
        string message,
        string confirmText,
        string? cancelText,
        string? optionText,
        bool optionChecked,
        string? optionDetail)
        : this()
    {
        Title = title;
        _messageText.Text = message;
        _confirmButton.Content = confirmText;

        // A null or whitespace cancel text hides the button and leaves a single-button message
        // box, which is what ShowMessageAsync relies on by passing null.
        if (string.IsNullOrWhiteSpace(cancelText))
        {
            _cancelButton.IsVisible = false;
        }
        else
        {
            _cancelButton.Content = cancelText;
        }

        if (!string.IsNullOrWhiteSpace(optionText))
        {
            _optionCheckBox.Content = optionText;
            _optionCheckBox.IsChecked = optionChecked;
            _optionPanel.IsVisible = true;
            // The detail line is shown only inside a visible option panel; detail text without
            // option text is ignored.
            if (!string.IsNullOrWhiteSpace(optionDetail))
            {
                _optionDetailText.Text = optionDetail;
                _optionDetailText.IsVisible = true;
            }
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// IsChecked is nullable, so null or indeterminate counts as unchecked.
    /// </summary>
    private ConfirmDialogResult BuildResult(bool confirmed) =>
        new(confirmed, _optionCheckBox.IsChecked == true);

    private void ApplyThemeBrushes()
    {
        // The window and the root border share one surface brush so no differently coloured edge
        // shows between them.
        IBrush surface = SurfaceBrush();
        Background = surface;
        _dialogRoot.Background = surface;
        _messageText.Foreground = MutedBrush();
        _optionCheckBox.Foreground = MutedBrush();
        _optionDetailText.Foreground = DetailBrush();
    }

    private IBrush DetailBrush() =>
        new SolidColorBrush(Color.Parse(IsDark ? "#8b95a5" : "#5a6572"));

    /// <summary>
    /// Any variant other than Dark, including Default or a custom one, gets the light colours.
    /// </summary>
    private bool IsDark => ActualThemeVariant == ThemeVariant.Dark;
    private IBrush SurfaceBrush() =>
        new SolidColorBrush(Color.Parse(IsDark ? "#222832" : "#ffffff"));

    private IBrush MutedBrush() =>
        new SolidColorBrush(Color.Parse(IsDark ? "#b8c0cc" : "#3d4754"));

    /// <summary>
    /// Awaits the dialog only for completion; the confirmed flag is discarded.
    /// </summary>
    public static async Task ShowMessageAsync(
        Window owner,
        string title,
        string message,
        string confirmText = "OK",
        DialogPlacementMode placement = DialogPlacementMode.NearLauncher,
        Control? launcher = null,
        PixelRect? launcherScreenBounds = null) =>
        await ShowAsync(owner, title, message, confirmText, null, placement, launcher, launcherScreenBounds);

    public static async Task<bool> ShowAsync(
        Window owner,
        string title,
        string message,
        string confirmText,
        string? cancelText,
        DialogPlacementMode placement = DialogPlacementMode.NearLauncher,
        Control? launcher = null,
        PixelRect? launcherScreenBounds = null)
    {
        ConfirmDialogResult result = await ShowDetailedAsync(
            owner, title, message, confirmText, cancelText, optionText: null,
            optionChecked: false, optionDetail: null,
            placement, launcher, launcherScreenBounds);
        // No option is shown here, so only the confirmed flag carries information.
        return result.Confirmed;
    }

    public static async Task<ConfirmDialogResult> ShowWithOptionAsync(
        Window owner,
        string title,
        string message,
        string confirmText,
        string? cancelText,
        string optionText,
        bool optionChecked = false,
        DialogPlacementMode placement = DialogPlacementMode.NearLauncher,
        Control? launcher = null,
        PixelRect? launcherScreenBounds = null,
        string? optionDetail = null) =>
        await ShowDetailedAsync(
            owner, title, message, confirmText, cancelText, optionText, optionChecked,
            optionDetail, placement, launcher, launcherScreenBounds);

    private static async Task<ConfirmDialogResult> ShowDetailedAsync(
        Window owner,
        string title,
        string message,
        string confirmText,
        string? cancelText,
        string? optionText,
        bool optionChecked,
        string? optionDetail,
        DialogPlacementMode placement,
        Control? launcher,
        PixelRect? launcherScreenBounds)
    {
        var dialog = new ConfirmDialog(title, message, confirmText, cancelText, optionText, optionChecked, optionDetail);
        // A null result from the helper is reported as not confirmed and unchecked, so callers
        // never receive null.
        return await DialogPlacementHelper.ShowAsync<ConfirmDialogResult>(
            dialog, owner, placement, launcher, launcherScreenBounds) ?? new ConfirmDialogResult(false, false);
    }
}
