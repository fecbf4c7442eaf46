/*
 * Shows a small popup form for adding or editing a work entry (date, optional time, spent and
 * remaining effort) and reports how it was closed. ShowAsync builds the view, opens it near the
 * launcher through a light-dismiss popup session, stores that session on the view and awaits it.
 * Pressing Enter with valid fields saves, the delete button requests deletion, and dismissing the
 * popup saves valid input or otherwise cancels. A blank remaining value is filled from the
 * previous remaining value and the spent amount.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class AddWorkDialog : UserControl
{
    /// <summary>
    /// Vector geometry for the delete button's icon, parsed in the constructor only when the dialog
    /// is in edit mode.
    /// </summary>
    private const string TrashIconPath =
        "M6 19 C6 20.1 6.9 21 8 21 H16 C17.1 21 18 20.1 18 19 V7 H6 V19 Z" +
        " M19 4 H15.5 L14.5 3 H9.5 L8.5 4 H5 V6 H19 V4 Z";

    private readonly Border _dialogRoot;
    private readonly TextBlock _titleText;
    private readonly Button _deleteButton;
    private readonly TextBox _dateBox;
    private readonly TextBox _timeBox;
    private readonly TextBox _spentBox;
    private readonly TextBox _remainingBox;
    /// <summary>
    /// Remaining effort before this entry, the base that autofill passes to
    /// CardWorkRules.AutofillRemaining.
    /// </summary>
    private readonly decimal _previousRemaining;
    /// <summary>
    /// Assigned by ShowAsync after construction; until then it is null and every Complete call
    /// through it does nothing.
    /// </summary>
    private LightDismissPopupSession<AddWorkDialogClose>? _session;

    /// <summary>
    /// Gives an add-mode dialog whose previous remaining effort is zero.
    /// </summary>
    public AddWorkDialog() : this(0m, null, false) { }

    private AddWorkDialog(decimal previousRemaining, WorkEntry? existing, bool isEdit)
    {
        _previousRemaining = previousRemaining;
        InitializeComponent();
        // Lookups must follow InitializeComponent, which loads the markup defining these named
        // controls.
        _dialogRoot = this.FindControl<Border>(nameof(DialogRoot))!;
        _titleText = this.FindControl<TextBlock>(nameof(TitleText))!;
        _deleteButton = this.FindControl<Button>(nameof(DeleteButton))!;
        _dateBox = this.FindControl<TextBox>(nameof(DateBox))!;
        _timeBox = this.FindControl<TextBox>(nameof(TimeBox))!;
        _spentBox = this.FindControl<TextBox>(nameof(SpentBox))!;
        _remainingBox = this.FindControl<TextBox>(nameof(RemainingBox))!;

        _titleText.Text = isEdit ? "Edit work" : "Add work";
        _deleteButton.IsVisible = isEdit;
        if (isEdit)
        {
            _deleteButton.Content = new Path
            {
                Data = Geometry.Parse(TrashIconPath),
                Width = 14, Height = 14,
                Stretch = Stretch.Uniform,
                Fill = Brushes.Gray
            };
            _deleteButton.Click += (_, _) =>
            {
                // Deletion closes the dialog without parsing or validating any field.
                _session?.Complete(AddWorkDialogClose.DeleteRequested);
            };
        }

        if (existing != null)
        {
            _dateBox.Text = existing.Date;
            _timeBox.Text = existing.Time ?? "";
            _spentBox.Text = EffortFormat.FormatDisplay(existing.Spent);
            _remainingBox.Text = EffortFormat.FormatDisplay(existing.Remaining);
        }
        else
        {
            var now = DateTime.Now;
            _dateBox.Text = CardWorkRules.FormatDate(DateOnly.FromDateTime(now));
            _timeBox.Text = CardWorkRules.FormatTime(TimeOnly.FromDateTime(now));
            _spentBox.Text = "";
            _remainingBox.Text = "";
        }

        _spentBox.KeyDown += OnFieldKeyDown;
        _remainingBox.KeyDown += OnFieldKeyDown;
        _dateBox.KeyDown += OnFieldKeyDown;
        _timeBox.KeyDown += OnFieldKeyDown;
        // Leaving the spent box by any means, not just Tab, triggers the autofill.
        _spentBox.LostFocus += (_, _) => TryAutofillRemaining();

        ActualThemeVariantChanged += (_, _) => ApplyTheme();
        ApplyTheme();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void TryAutofillRemaining()
    {
        // A remaining value the user typed is never overwritten; only a blank box is filled.
        if (!string.IsNullOrWhiteSpace(_remainingBox.Text))
            return;
        // Unparseable spent text leaves remaining blank.
        if (!EffortFormat.TryParse(_spentBox.Text, out var spent))
            return;

        var next = CardWorkRules.AutofillRemaining(_previousRemaining, spent);
        _remainingBox.Text = EffortFormat.FormatDisplay(next);
    }

    private void OnFieldKeyDown(object? sender, KeyEventArgs args)
    {
        // Tab is not marked handled, so focus still moves on after the autofill.
        if (args.Key == Key.Tab && sender == _spentBox)
        {
            TryAutofillRemaining();
            return;
        }

        if (args.Key != Key.Enter)
            return;

        // Enter is consumed even when validation fails, in which case the dialog simply stays
        // open.
        args.Handled = true;
        if (TryBuildResult() is { } result)
            _session?.Complete(AddWorkDialogClose.Save(result));
    }

    private AddWorkDialogResult? TryBuildResult()
    {
        // Ensures remaining reflects spent before reading it, so Enter right after typing spent
        // still gets the autofill.
        TryAutofillRemaining();

        if (!CardWorkRules.TryParseDate(_dateBox.Text?.Trim() ?? "", out var date))
            return null;

        string? time = null;
        var timeText = _timeBox.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(timeText))
        {
            if (!CardWorkRules.TryParseTime(timeText, out var tod))
                return null;
            // A non-blank time is rewritten in canonical form; a blank time becomes null.
            time = CardWorkRules.FormatTime(tod);
        }

        if (!EffortFormat.TryParse(_spentBox.Text, out var spent))
            return null;

        decimal remaining;
        if (string.IsNullOrWhiteSpace(_remainingBox.Text))
            remaining = CardWorkRules.AutofillRemaining(_previousRemaining, spent);
        else if (!EffortFormat.TryParse(_remainingBox.Text, out remaining))
            return null;

        // The date is re-formatted from its parsed value, so the result carries canonical text
        // rather than what was typed.
        return new AddWorkDialogResult(
            CardWorkRules.FormatDate(date), time, spent, remaining);
    }

    /// <summary>
    /// Used as the dismiss callback, so clicking away keeps valid input instead of discarding it.
    /// </summary>
    private AddWorkDialogClose ResolveDismiss() =>
        TryBuildResult() is { } result
            ? AddWorkDialogClose.Save(result)
            : AddWorkDialogClose.Cancelled;

    private void ApplyTheme()
    {
        var isDark = ActualThemeVariant == ThemeVariant.Dark;
        _dialogRoot.Background = new SolidColorBrush(Color.Parse(isDark ? "#222832" : "#ffffff"));
        _dialogRoot.BorderBrush = new SolidColorBrush(Color.Parse(isDark ? "#566173" : "#d8dee8"));
        // The content is a Path only in edit mode, so add mode skips recoloring the icon.
        if (_deleteButton.Content is Path path)
            path.Fill = new SolidColorBrush(Color.Parse(isDark ? "#a8b1bf" : "#667085"));
    }

    private void FocusSpentBox()
    {
        // Deferred to a later dispatcher pass at input priority instead of focusing immediately
        // during ShowAsync.
        Dispatcher.UIThread.Post(() =>
        {
            _spentBox.Focus();
            _spentBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    public static async Task<AddWorkDialogClose> ShowAsync(
        Window? owner,
        Control launcher,
        decimal previousRemaining,
        WorkEntry? existing = null)
    {
        var isEdit = existing != null;
        var view = new AddWorkDialog(previousRemaining, existing, isEdit);
        var session = LightDismissPopupHelper.ShowNearAsync(
            owner, launcher, view, () => view.ResolveDismiss(),
            minWidth: 300, minHeight: 160);
        // The session exists only after ShowNearAsync returns, so it is attached here before focus
        // is requested.
        view._session = session;
        view.FocusSpentBox();
        // Completes when Enter, delete or dismissal finishes the session.
        return await session.Task;
    }
}
