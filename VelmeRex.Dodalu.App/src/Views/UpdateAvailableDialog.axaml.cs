/*
 * Shows a modal prompt offering an update and turns the button the user presses into an
 * UpdatePromptOutcome. ShowAsync builds the dialog from an AppUpdateInfo, awaits it over the owner
 * window and returns the value that the clicked button closed it with.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using VelmeRex.Dodalu.App.Services.Updates;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class UpdateAvailableDialog : Window
{
    /// <summary>
    /// Builds the window with a placeholder version of 0.0.0, for when no update is passed in.
    /// </summary>
    public UpdateAvailableDialog()
        : this(new AppUpdateInfo("0.0.0", null, false))
    {
    }

    public UpdateAvailableDialog(AppUpdateInfo update)
    {
        AvaloniaXamlLoader.Load(this);
        this.FindControl<TextBlock>("MessageText")!.Text =
            $"Dodalu {update.Version} is available (you have an older build).";

        this.FindControl<Button>("SkipButton")!.Click += (_, _) => Close(UpdatePromptOutcome.Skip);
        this.FindControl<Button>("ExitButton")!.Click += (_, _) => Close(UpdatePromptOutcome.UpdateOnExit);
        this.FindControl<Button>("UpdateButton")!.Click += (_, _) => Close(UpdatePromptOutcome.UpdateNow);
    }

    public static async Task<UpdatePromptOutcome> ShowAsync(Window owner, AppUpdateInfo update)
    {
        var dialog = new UpdateAvailableDialog(update);
        var result = await dialog.ShowDialog<UpdatePromptOutcome?>(owner);
        // A null result, such as closing the window without a button, becomes the enum's zero
        // value, Skip.
        return result.GetValueOrDefault();
    }
}

/// <summary>
/// Skip must stay the first member so that it remains the zero value ShowAsync falls back to.
/// </summary>
public enum UpdatePromptOutcome
{
    Skip,
    UpdateNow,
    UpdateOnExit
}
