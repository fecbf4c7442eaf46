/*
 * Shows a modal choice for removing a card's spec document: delete the Markdown file, only clear
 * the link, or cancel. `ShowAsync` builds the dialog with the document label and hands display to
 * `DialogPlacementHelper`. Each button closes the window with its matching `SpecClearChoice`.
 * Colors are set for the current theme variant and set again whenever the variant changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using VelmeRex.Dodalu.App.Models;
using System.Threading.Tasks;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class SpecClearDialog : Window
{
    private readonly Border _dialogRoot;
    private readonly TextBlock _messageText;

    public SpecClearDialog()
    {
        InitializeComponent();
        _dialogRoot = this.FindControl<Border>(nameof(DialogRoot))!;
        _messageText = this.FindControl<TextBlock>(nameof(MessageText))!;
        var cancelButton = this.FindControl<Button>(nameof(CancelButton))!;
        var dissociateButton = this.FindControl<Button>(nameof(DissociateButton))!;
        var deleteButton = this.FindControl<Button>(nameof(DeleteButton))!;

        cancelButton.Click += (_, _) => Close(SpecClearChoice.Cancel);
        dissociateButton.Click += (_, _) => Close(SpecClearChoice.Dissociate);
        deleteButton.Click += (_, _) => Close(SpecClearChoice.DeleteFile);

        // Without this handler, a theme switch while the dialog is open would leave the light or
        // dark colors chosen at construction.
        ActualThemeVariantChanged += (_, _) => ApplyTheme();
        ApplyTheme();
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so `_messageText` is already found before its
    /// text is set.
    /// </summary>
    private SpecClearDialog(string documentLabel) : this()
    {
        _messageText.Text =
            $"Remove the spec document “{documentLabel}” from this card?\n\n" +
            "Delete file removes the Markdown from disk. Remove link keeps the file and only clears the card’s Spec field.";
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private void ApplyTheme()
    {
        var surface = new SolidColorBrush(Color.Parse(IsDark ? "#222832" : "#ffffff"));
        Background = surface;
        _dialogRoot.Background = surface;
        _messageText.Foreground = new SolidColorBrush(Color.Parse(IsDark ? "#b8c0cc" : "#3d4754"));
    }

    private bool IsDark => ActualThemeVariant == ThemeVariant.Dark;

    public static async Task<SpecClearChoice> ShowAsync(
        Window owner,
        string documentLabel,
        DialogPlacementMode placement = DialogPlacementMode.NearLauncher,
        Control? launcher = null)
    {
        var dialog = new SpecClearDialog(documentLabel);
        // A null result falls back to `default`, which is `Cancel` because it is the first enum
        // member (value 0).
        return await DialogPlacementHelper.ShowAsync<SpecClearChoice?>(dialog, owner, placement, launcher) ?? default;
    }
}

/// <summary>
/// `Cancel` must stay first, because `ShowAsync` maps a missing result to
/// `default(SpecClearChoice)`.
/// </summary>
public enum SpecClearChoice
{
    Cancel,
    DeleteFile,
    Dissociate
}
