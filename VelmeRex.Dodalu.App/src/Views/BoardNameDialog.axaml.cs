/*
 * Asks for a board name in a light-dismiss popup opened near a launcher control, and returns the
 * trimmed name, or null when the user cancels or dismisses it. ShowAsync builds the dialog, opens
 * the popup session and stores it in _session. The Create button, the Enter key and Cancel then
 * finish that session, and ShowAsync awaits its task. Panel colours follow the current light or
 * dark theme.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class BoardNameDialog : UserControl
{
    private readonly Border _dialogRoot;
    private readonly TextBox _nameBox;
    private readonly Button _createButton;
    private readonly Button _cancelButton;
    /// <summary>
    /// Null until ShowAsync assigns it, so the handlers use ?. and a click before then does
    /// nothing.
    /// </summary>
    private LightDismissPopupSession<string>? _session;

    public BoardNameDialog()
    {
        InitializeComponent();
        _dialogRoot = this.FindControl<Border>("DialogRoot")!;
        _nameBox = this.FindControl<TextBox>("NameBox")!;
        _createButton = this.FindControl<Button>("CreateButton")!;
        _cancelButton = this.FindControl<Button>("CancelButton")!;

        _createButton.Click += (_, _) => TryComplete();
        _cancelButton.Click += (_, _) => _session?.Complete(null);
        _nameBox.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter)
            {
                // Marking Enter handled stops it from being processed further once it has been
                // used to submit.
                args.Handled = true;
                TryComplete();
            }
        };
        ActualThemeVariantChanged += (_, _) => ApplyTheme();
        ApplyTheme();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Empty or whitespace-only input keeps the popup open and returns focus to the box; "  Roadmap
    /// " completes with "Roadmap".
    /// </summary>
    private void TryComplete()
    {
        var name = _nameBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            _nameBox.Focus();
            return;
        }
        _session?.Complete(name);
    }

    /// <summary>
    /// Brushes are rebuilt from fixed colour literals, so this runs at construction and again on
    /// every theme variant change.
    /// </summary>
    private void ApplyTheme()
    {
        var dark = ActualThemeVariant == ThemeVariant.Dark;
        _dialogRoot.Background = new SolidColorBrush(Color.Parse(dark ? "#222832" : "#ffffff"));
        _dialogRoot.BorderBrush = new SolidColorBrush(Color.Parse(dark ? "#566173" : "#d8dee8"));
    }

    public static async Task<string?> ShowAsync(Window owner, Control launcher)
    {
        var dialog = new BoardNameDialog();
        // A dismiss completes with null, the same result as Cancel.
        var session = LightDismissPopupHelper.ShowNearAsync<string>(owner, launcher, dialog, dismissResult: null, 360, 160);
        dialog._session = session;
        // Focus and select-all are queued on the UI dispatcher instead of running inline, so they
        // happen after ShowNearAsync returns and the work already queued ahead of them.
        Dispatcher.UIThread.Post(() =>
        {
            dialog._nameBox.Focus();
            dialog._nameBox.SelectAll();
        }, DispatcherPriority.Input);
        return await session.Task;
    }
}
