/*
 * Asks the user what to do with archived cards when the card archive is turned off: delete them
 * for good, or move them into a column chosen from a picker. ShowAsync builds the dialog from a
 * card count and a column list and passes it to DialogPlacementHelper, which returns the value the
 * dialog closed with. Confirm closes with a DisableArchiveResult and Cancel closes with null. The
 * two radio buttons turn the column picker on or off, and the background follows the current theme
 * variant.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DisableArchiveDialog : Window
{
    private readonly Border _dialogRoot;
    private readonly TextBlock _messageText;
    private readonly RadioButton _moveCardsOption;
    private readonly RadioButton _deleteCardsOption;
    private readonly ComboBox _targetColumnBox;

    /// <summary>
    /// Opens with zero cards and no columns, so the picker starts empty with SelectedIndex -1.
    /// </summary>
    public DisableArchiveDialog() : this(0, [])
    {
    }

    private DisableArchiveDialog(
        int archivedCount,
        IReadOnlyList<StageDefinition> columns)
    {
        InitializeComponent();

        // The names must match the XAML; a missing control leaves null behind the null-forgiving
        // operator and fails at first use.
        _dialogRoot = this.FindControl<Border>("DialogRoot")!;
        _messageText = this.FindControl<TextBlock>("MessageText")!;
        _moveCardsOption = this.FindControl<RadioButton>("MoveCardsOption")!;
        _deleteCardsOption = this.FindControl<RadioButton>("DeleteCardsOption")!;
        _targetColumnBox = this.FindControl<ComboBox>("TargetColumnBox")!;

        // For example, 1 gives "1 archived card", while 0 or 3 give "0 archived cards" and "3
        // archived cards".
        var countLabel = archivedCount == 1
            ? "1 archived card"
            : $"{archivedCount} archived cards";
        _messageText.Text =
            $"Turning off Use Card Archive requires deciding what to do with {countLabel}.";

        _targetColumnBox.ItemsSource = columns;
        // The first column is preselected so Move can be confirmed at once; with no columns, -1
        // leaves nothing selected and the move path cannot close the dialog.
        _targetColumnBox.SelectedIndex = columns.Count > 0 ? 0 : -1;
        // Each column is shown as a rounded chip tinted by the stage's background color, with
        // "#2b3340" handed to BrushOrFallback, and white title text.
        _targetColumnBox.ItemTemplate = new FuncDataTemplate<StageDefinition>((stage, _) =>
        {
            var chip = new Border
            {
                Background = BoardColorPalette.BrushOrFallback(stage.BackgroundColor, "#2b3340"),
                CornerRadius = new Avalonia.CornerRadius(4),
                Padding = new Avalonia.Thickness(10, 6),
            };
            chip.Child = new TextBlock
            {
                Text = BoardColorPalette.DisplayStageTitle(stage.Title),
                Foreground = new SolidColorBrush(Colors.White),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            return chip;
        }, supportsRecycling: true);

        _moveCardsOption.IsCheckedChanged += (_, _) => UpdateTargetStageEnabled();
        _deleteCardsOption.IsCheckedChanged += (_, _) => UpdateTargetStageEnabled();
        // Run once so the picker matches the initial radio state before either event fires.
        UpdateTargetStageEnabled();

        this.FindControl<Button>("ConfirmButton")!.Click += (_, _) => TryConfirm();
        // Null makes ShowAsync return null, which means no choice was made.
        this.FindControl<Button>("CancelButton")!.Click += (_, _) => Close(null);
        ActualThemeVariantChanged += (_, _) => ApplyTheme();
        // The event only reports later changes, so the current theme is applied here.
        ApplyTheme();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private void TryConfirm()
    {
        // Delete takes priority over any column selection and carries no target id.
        if (_deleteCardsOption.IsChecked == true)
        {
            Close(new DisableArchiveResult(DisableArchiveDisposition.DeleteForever, null));
            return;
        }

        // Move with nothing selected returns without closing, so the dialog stays open.
        if (_targetColumnBox.SelectedItem is not StageDefinition target)
            return;
        Close(new DisableArchiveResult(
            DisableArchiveDisposition.MoveToColumn,
            target.Id));
    }

    private void UpdateTargetStageEnabled()
    {
        // IsChecked is bool?, so a null state counts as unchecked and disables the picker.
        _targetColumnBox.IsEnabled = _moveCardsOption.IsChecked == true;
    }

    private void ApplyTheme()
    {
        var brush = new SolidColorBrush(Color.Parse(IsDark ? "#222832" : "#ffffff"));
        Background = brush;
        _dialogRoot.Background = brush;
    }

    private bool IsDark => ActualThemeVariant == ThemeVariant.Dark;

    public static async Task<DisableArchiveResult?> ShowAsync(
        Window owner,
        int archivedCount,
        IReadOnlyList<StageDefinition> columns,
        DialogPlacementMode placement = DialogPlacementMode.NearLauncher,
        Control? launcher = null)
    {
        // The awaited value is whatever the dialog passed to Close, or null on cancel.
        return await DialogPlacementHelper.ShowAsync<DisableArchiveResult?>(
            new DisableArchiveDialog(archivedCount, columns),
            owner,
            placement,
            launcher);
    }
}

/// <summary>
/// TargetStageId is set only for MoveToColumn; DeleteForever carries null.
/// </summary>
public sealed record DisableArchiveResult(
    DisableArchiveDisposition Disposition,
    string? TargetStageId);

public enum DisableArchiveDisposition
{
    DeleteForever,
    MoveToColumn
}
