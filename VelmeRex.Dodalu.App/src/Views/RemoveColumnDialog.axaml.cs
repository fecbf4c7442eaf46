/*
 * Shows a modal dialog that asks what to do with the cards in a stage being removed: move them to
 * another stage, or archive or delete them. ShowAsync builds the dialog with the candidate target
 * stages and awaits it through DialogPlacementHelper. Toggling the two radio buttons enables or
 * disables the target stage picker. Confirming closes the window with a RemoveColumnResult, while
 * Cancel closes it with null. Theme changes repaint the background.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelmeRex.Dodalu.Core.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using VelmeRex.Dodalu.App.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class RemoveColumnDialog : Window
{
    private readonly Border _dialogRoot;
    private readonly TextBlock _messageText;
    private readonly RadioButton _moveCardsOption;
    private readonly RadioButton _archiveCardsOption;
    private readonly ComboBox _targetColumnBox;
    private readonly IReadOnlyList<StageDefinition> _targets;
    private readonly bool _useCardArchive;

    /// <summary>
    /// Chains to the private constructor with the title "Stage", an empty target list and archiving
    /// enabled.
    /// </summary>
    public RemoveColumnDialog()
        : this("Stage", Array.Empty<StageDefinition>(), true)
    {
    }

    private RemoveColumnDialog(
        string itemTitle,
        IReadOnlyList<StageDefinition> targets,
        bool useCardArchive,
        string? windowTitle = null,
        string? message = null,
        string? moveOptionContent = null,
        string? confirmContent = null)
    {
        // This must run before the FindControl lookups, because the named controls exist only once
        // the XAML is loaded. The ! operators assume that every name is present.
        InitializeComponent();
        _dialogRoot = this.FindControl<Border>("DialogRoot")!;
        _messageText = this.FindControl<TextBlock>("MessageText")!;
        _moveCardsOption = this.FindControl<RadioButton>("MoveCardsOption")!;
        _archiveCardsOption = this.FindControl<RadioButton>("ArchiveCardsOption")!;
        _targetColumnBox = this.FindControl<ComboBox>("TargetColumnBox")!;
        _targets = targets;
        _useCardArchive = useCardArchive;
        Title = windowTitle ?? "Remove stage";
        this.FindControl<Button>("ConfirmButton")!.Content = confirmContent ?? "Remove";
        // One radio button serves both modes. _useCardArchive decides its label and also which
        // disposition TryConfirm reports.
        _archiveCardsOption.Content = useCardArchive ? "Archive Cards" : "Delete Cards";
        _moveCardsOption.Content = moveOptionContent ?? "Move Cards to Another Stage";
        _messageText.Text = message ??
            $"“{BoardColorPalette.DisplayStageTitle(itemTitle)}” contains cards. Choose what to do with them before removing the stage.";

        _targetColumnBox.ItemsSource = targets;
        // Selects the first stage by default. With no targets the index is -1, so confirming the
        // move option leaves the dialog open.
        _targetColumnBox.SelectedIndex = targets.Count > 0 ? 0 : -1;
        // Each stage in the list is drawn with its display title in white text on its own
        // background colour, or on the given fallback colour.
        _targetColumnBox.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<StageDefinition>((stage, _) =>
            new Border
            {
                Background = BoardColorPalette.BrushOrFallback(stage.BackgroundColor, "#2B3340"),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 6),
                Child = new TextBlock
                {
                    Text = BoardColorPalette.DisplayStageTitle(stage.Title),
                    Foreground = new SolidColorBrush(Colors.White),
                    VerticalAlignment = VerticalAlignment.Center
                }
            }, true);

        _moveCardsOption.IsCheckedChanged += (_, _) => UpdateTargetColumnState();
        _archiveCardsOption.IsCheckedChanged += (_, _) => UpdateTargetColumnState();
        // Runs once here so the picker's starting enabled state matches whichever option is
        // checked when the dialog opens.
        UpdateTargetColumnState();

        this.FindControl<Button>("ConfirmButton")!.Click += (_, _) => TryConfirm();
        this.FindControl<Button>("CancelButton")!.Click += (_, _) => Close(null);
        ActualThemeVariantChanged += (_, _) => ApplyTheme();
        ApplyTheme();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void UpdateTargetColumnState()
    {
        // IsChecked is a nullable bool, so an unchecked or indeterminate move option disables the
        // picker.
        _targetColumnBox.IsEnabled = _moveCardsOption.IsChecked == true;
    }

    private void TryConfirm()
    {
        // When the archive option is checked, the result carries ArchiveCards or DeleteCards
        // according to _useCardArchive, and no target id.
        if (_archiveCardsOption.IsChecked == true)
        {
            Close(new RemoveColumnResult(
                _useCardArchive ? RemoveColumnDisposition.ArchiveCards : RemoveColumnDisposition.DeleteCards, null));
            return;
        }

        // If the move option is chosen but no stage is selected, the method returns without
        // closing the dialog.
        if (_targetColumnBox.SelectedItem is not StageDefinition target)
            return;

        Close(new RemoveColumnResult(RemoveColumnDisposition.MoveCards, target.Id));
    }

    private void ApplyTheme()
    {
        // The window and the DialogRoot border share one brush, so both match the current theme
        // variant.
        var brush = new SolidColorBrush(Color.Parse(IsDark ? "#222832" : "#FFFFFF"));
        Background = brush;
        _dialogRoot.Background = brush;
    }

    private bool IsDark => ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;

    public static async Task<RemoveColumnResult?> ShowAsync(
        Window owner,
        string itemTitle,
        IReadOnlyList<StageDefinition> otherColumns,
        bool useCardArchive = true,
        DialogPlacementMode placement = DialogPlacementMode.NearLauncher,
        Control? launcher = null,
        string? windowTitle = null,
        string? message = null,
        string? moveOptionContent = null,
        string? confirmContent = null)
    {
        var dialog = new RemoveColumnDialog(itemTitle, otherColumns, useCardArchive, windowTitle, message, moveOptionContent, confirmContent);
        // Yields the value passed to Close, so Cancel gives null.
        return await DialogPlacementHelper.ShowAsync<RemoveColumnResult>(dialog, owner, placement, launcher);
    }
}

/// <summary>
/// TargetStageId is set only for MoveCards. It holds the Id of the chosen stage.
/// </summary>
public sealed record RemoveColumnResult(
    RemoveColumnDisposition Disposition,
    string? TargetStageId);

public enum RemoveColumnDisposition
{
    MoveCards,
    ArchiveCards,
    DeleteCards
}
