/*
 * Hosts a popup editor for a board column's title, card width and colour, and writes each change
 * back through a caller-supplied callback while the popup is still open. ShowLiveAsync builds the
 * dialog, opens it as a light-dismiss popup near the launcher control, and waits for the session's
 * bool result; the delete button completes that session with true. Title edits are debounced,
 * while width and colour changes are written at once. Every write passes through a one-slot
 * semaphore and is skipped when the title, colour and width signature matches the last one
 * written. When the popup closes without a delete, any pending debounce is cancelled and one final
 * write runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class ColumnEditDialog : UserControl
{
    /// <summary>
    /// Milliseconds to wait after a title keystroke before writing; another keystroke within this
    /// window cancels the pending write.
    /// </summary>
    private const int PersistDebounceMs = 280;
    private const string TrashIconPath = "M6 19 C6 20.1 6.9 21 8 21 H16 C17.1 21 18 20.1 18 19 V7 H6 V19 Z M19 4 H15.5 L14.5 3 H9.5 L8.5 4 H5 V6 H19 V4 Z";

    private readonly Border _dialogRoot;
    private readonly TextBox _titleBox;
    private readonly ComboBox _widthBox;
    private readonly ColorSwatchPicker _colorPicker;
    private readonly Button _deleteButton;
    private readonly Func<ColumnLiveEditPatch, Task>? _persistAsync;
    private readonly Action<string>? _previewColor;
    /// <summary>
    /// Lets only one PersistAsync run at a time, so writes from the debounced, immediate and
    /// final-flush paths happen in order and read and update _lastPersistedSignature consistently.
    /// </summary>
    private readonly SemaphoreSlim _persistGate = new(1, 1);
    private LightDismissPopupSession<bool>? _session;
    private CancellationTokenSource? _persistCts;
    private bool _suppressPersist;
    /// <summary>
    /// Signature of the values last written, or of the values loaded at construction; PersistAsync
    /// compares against it so it can skip writes that change nothing.
    /// </summary>
    private string _lastPersistedSignature = "";

    /// <summary>
    /// Passes width 1, no delete button and no callbacks, so SchedulePersist and PersistAsync
    /// return without doing anything.
    /// </summary>
    public ColumnEditDialog()
        : this(null, null, 1, false, null, null)
    {
    }

    private ColumnEditDialog(
        string? title,
        string? color,
        int width,
        bool allowDelete,
        Func<ColumnLiveEditPatch, Task>? persistAsync,
        Action<string>? previewColor)
    {
        _persistAsync = persistAsync;
        _previewColor = previewColor;

        InitializeComponent();

        _dialogRoot = this.FindControl<Border>("DialogRoot")!;
        _titleBox = this.FindControl<TextBox>("TitleBox")!;
        _widthBox = this.FindControl<ComboBox>("WidthBox")!;
        _colorPicker = this.FindControl<ColorSwatchPicker>("ColorPicker")!;
        _deleteButton = this.FindControl<Button>("DeleteButton")!;
        ConfigureTrashButton(_deleteButton, "Delete stage");
        // Fields are filled with persistence suppressed, and the signature is taken from them
        // afterwards, so the unchanged starting values never count as an edit.
        _suppressPersist = true;
        _titleBox.Text = title ?? "";
        PopulateWidthOptions(width);
        // A blank colour leaves the picker's own default selection in place.
        if (!string.IsNullOrWhiteSpace(color))
        {
            _colorPicker.SelectedColor = color;
        }

        _deleteButton.IsVisible = allowDelete;
        _lastPersistedSignature = BuildSignature();
        _suppressPersist = false;

        _deleteButton.Click += (_, _) => _session?.Complete(true);
        _titleBox.TextChanged += (_, _) => SchedulePersist();
        _widthBox.SelectionChanged += (_, _) => SchedulePersist(immediate: true);
        // Live preview only forwards the hex value to the caller; it writes nothing, because
        // persisting waits for SelectedColorChanged.
        _colorPicker.LiveColorPreview = hex =>
        {
            _previewColor?.Invoke(hex);
        };
        _colorPicker.SelectedColorChanged += (_, _) => SchedulePersist(immediate: true);
        ActualThemeVariantChanged += (_, _) => ApplyTheme();
        ApplyTheme();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private sealed record WidthOption(int Width, string Label)
    {
        public override string ToString() => Label;
    }

    private void PopulateWidthOptions(int selectedWidth)
    {
        // The selected index is the normalized width minus one, so a normalized 2 selects index 1,
        // labelled "2 cards wide".
        var normalized = DodaluBoardRules.NormalizeStageWidth(selectedWidth);
        _widthBox.Items.Clear();
        for (var width = 1; width <= 3; width++)
        {
            _widthBox.Items.Add(new WidthOption(width, width == 1 ? "1 card wide" : $"{width} cards wide"));
        }

        _widthBox.SelectedIndex = normalized - 1;
    }

    /// <summary>
    /// Falls back to 1 when no option is selected.
    /// </summary>
    private int SelectedWidth() =>
        _widthBox.SelectedItem is WidthOption option ? option.Width : 1;

    private void FocusTitleBox()
    {
        // Posting defers focus and select-all to a later turn of the UI thread, after
        // ShowLiveAsync has opened the popup.
        Dispatcher.UIThread.Post(() =>
        {
            _titleBox.Focus(NavigationMethod.Unspecified);
            _titleBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void ApplyTheme()
    {
        var surface = new SolidColorBrush(Color.Parse(IsDark ? "#222832" : "#ffffff"));
        var border = new SolidColorBrush(Color.Parse(IsDark ? "#566173" : "#d8dee8"));
        _dialogRoot.Background = surface;
        _dialogRoot.BorderBrush = border;
        // The icon's brush was fixed when ConfigureTrashButton ran, so it is replaced here to
        // follow a theme switch.
        if (_deleteButton.Content is PathIcon icon)
        {
            icon.Foreground = PrimaryBrush();
        }
    }

    private bool IsDark => ActualThemeVariant == ThemeVariant.Dark;
    private IBrush PrimaryBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#f7f9fc" : "#18202b"));

    private void ConfigureTrashButton(Button button, string tooltip)
    {
        button.Content = new PathIcon
        {
            Data = Geometry.Parse(TrashIconPath),
            Width = 16,
            Height = 16,
            Foreground = PrimaryBrush(),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        ToolTip.SetTip(button, tooltip);
    }

    private void SchedulePersist(bool immediate = false)
    {
        if (_suppressPersist || _persistAsync is null)
        {
            return;
        }

        // Cancelling the previous token aborts its pending Task.Delay, so a burst of typing
        // produces one write 280 ms after the last keystroke; a write already inside PersistAsync
        // keeps running.
        _persistCts?.Cancel();
        _persistCts?.Dispose();
        _persistCts = new CancellationTokenSource();
        var token = _persistCts.Token;
        // The task is not awaited; cancellation is caught inside PersistDebouncedAsync.
        _ = PersistDebouncedAsync(immediate, token);
    }

    private async Task PersistDebouncedAsync(bool immediate, CancellationToken token)
    {
        try
        {
            if (!immediate)
            {
                await Task.Delay(PersistDebounceMs, token);
            }

            await PersistAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task PersistAsync()
    {
        if (_persistAsync is null)
        {
            return;
        }

        await _persistGate.WaitAsync();
        try
        {
            // The title is trimmed, so an edit that only adds or removes surrounding spaces
            // produces the same signature and is not written.
            var title = _titleBox.Text?.Trim() ?? "";
            var color = _colorPicker.SelectedColor;
            var width = SelectedWidth();
            var signature = BuildSignature(title, color, width);
            if (string.Equals(signature, _lastPersistedSignature, StringComparison.Ordinal))
            {
                return;
            }

            await _persistAsync(new ColumnLiveEditPatch(title, color, width));
            // The signature is updated only after the callback completes; if the callback throws,
            // a later call retries the same values.
            _lastPersistedSignature = signature;
        }
        finally
        {
            _persistGate.Release();
        }
    }

    /// <summary>
    /// Cancels any pending debounce and writes the current values directly, so a title typed in the
    /// last 280 ms before closing is not lost.
    /// </summary>
    private async Task FlushPersistAsync()
    {
        _persistCts?.Cancel();
        _persistCts?.Dispose();
        _persistCts = null;
        await PersistAsync();
    }

    private string BuildSignature()
    {
        return BuildSignature(_titleBox.Text?.Trim() ?? "", _colorPicker.SelectedColor, SelectedWidth());
    }

    /// <summary>
    /// The three values are joined with a control-character separator, so a title containing
    /// ordinary punctuation cannot make two different edits look the same.
    /// </summary>
    private static string BuildSignature(string title, string color, int width) =>
        $"{title}\u001E{color}\u001E{width}";

    public static async Task<bool> ShowLiveAsync(
        Window owner,
        string title,
        string color,
        int width,
        Control launcher,
        Func<ColumnLiveEditPatch, Task> persistAsync,
        Action<string>? previewColor = null,
        bool allowDelete = true)
    {
        var dialog = new ColumnEditDialog(title, color, width, allowDelete, persistAsync, previewColor);
        var session = LightDismissPopupHelper.ShowNearAsync<bool>(
            owner,
            launcher,
            dialog,
            false,
            380,
            420);
        // The session is stored before awaiting so that the delete button's handler can complete
        // it with true.
        dialog._session = session;
        dialog.FocusTitleBox();
        var deleted = await session.Task;

        // A deleted column gets no final write.
        if (!deleted)
        {
            await dialog.FlushPersistAsync();
        }

        return deleted;
    }
}
