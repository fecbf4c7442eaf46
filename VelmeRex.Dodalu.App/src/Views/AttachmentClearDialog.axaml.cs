/*
 * Asks the user how to remove an attachment from a card: cancel, remove only the link, or delete
 * the file from disk. ShowAsync builds the dialog with its message and hands it to
 * DialogPlacementHelper for placement and display. It turns a null result into Cancel. Each button
 * closes the window with its own choice. The colors are reapplied whenever the theme variant
 * changes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using VelmeRex.Dodalu.App;
using VelmeRex.Dodalu.App.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class AttachmentClearDialog : Window
{
    private readonly Border _dialogRoot;
    private readonly TextBlock _messageText;

    public AttachmentClearDialog()
    {
        InitializeComponent();
        // The null-forgiving lookups assume the XAML defines these named controls; if a name is
        // missing, the first use of that control throws NullReferenceException.
        _dialogRoot = this.FindControl<Border>("DialogRoot")!;
        _messageText = this.FindControl<TextBlock>("MessageText")!;
        var cancelButton = this.FindControl<Button>("CancelButton")!;
        var dissociateButton = this.FindControl<Button>("DissociateButton")!;
        var deleteButton = this.FindControl<Button>("DeleteButton")!;

        cancelButton.Click += (_, _) => Close(AttachmentClearChoice.Cancel);
        dissociateButton.Click += (_, _) => Close(AttachmentClearChoice.Dissociate);
        deleteButton.Click += (_, _) => Close(AttachmentClearChoice.DeleteFile);

        ActualThemeVariantChanged += (_, _) => ApplyTheme();
        // This first call sets the colors at construction, since the event only fires on later
        // theme switches.
        ApplyTheme();
    }

    /// <summary>
    /// The constructor chains to the public one first, so the controls are loaded and found before
    /// the message text is set.
    /// </summary>
    private AttachmentClearDialog(string fileLabel, bool fromPaste)
        : this()
    {
        var pasteNote = fromPaste
            ? " This file was pasted into the project (for example a screenshot)."
            : "";
        _messageText.Text =
            $"Remove attachment “{fileLabel}” from this card?{pasteNote}\n\n" +
            "Delete file removes the copy from disk. Remove link keeps the file and only clears it from the card.";
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private void ApplyTheme()
    {
        Background = new SolidColorBrush(Color.Parse(IsDark ? "#222832" : "#ffffff"));
        _dialogRoot.Background = Background;
        _messageText.Foreground = new SolidColorBrush(Color.Parse(IsDark ? "#b8c0cc" : "#3d4754"));
    }

    private bool IsDark => ActualThemeVariant == ThemeVariant.Dark;

    public static async Task<AttachmentClearChoice> ShowAsync(
        Window owner,
        string fileLabel,
        bool fromPaste,
        DialogPlacementMode placement = DialogPlacementMode.NearLauncher,
        Avalonia.Controls.Control? launcher = null)
    {
        var dialog = new AttachmentClearDialog(fileLabel, fromPaste);
        var result = await DialogPlacementHelper.ShowAsync<AttachmentClearChoice?>(dialog, owner, placement, launcher);
        // A null result from the helper is mapped to Cancel, so callers always receive a definite
        // choice.
        return result ?? AttachmentClearChoice.Cancel;
    }
}

public enum AttachmentClearChoice
{
    Cancel,
    DeleteFile,
    Dissociate
}
