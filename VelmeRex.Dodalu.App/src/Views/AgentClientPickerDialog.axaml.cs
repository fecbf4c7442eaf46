/*
 * A modal window asks the user which agent clients to install for, and returns the choice as a
 * result record. The private constructor chains to the parameterless one, which loads the XAML and
 * wires the buttons, and then adds one checkbox per option. ShowAsync builds the dialog, awaits it
 * against the owner, and turns a close without a result into Dismissed with an empty selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using VelmeRex.Dodalu.App.Services;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class AgentClientPickerDialog : Window
{
    private readonly StackPanel _clientsPanel;
    private readonly TextBlock _titleText;
    private readonly TextBlock _messageText;
    /// <summary>
    /// Keyed by kind, so when two options share a kind the later checkbox replaces the earlier one
    /// here, though both stay on screen.
    /// </summary>
    private readonly Dictionary<McpClientKind, CheckBox> _boxes = new();

    public AgentClientPickerDialog()
    {
        InitializeComponent();
        // The null-forgiving lookups rely on InitializeComponent having loaded controls with these
        // names just before.
        _clientsPanel = this.FindControl<StackPanel>("ClientsPanel")!;
        _titleText = this.FindControl<TextBlock>("TitleText")!;
        _messageText = this.FindControl<TextBlock>("MessageText")!;

        var closeButton = this.FindControl<Button>("CloseButton")!;
        closeButton.Content = new PathIcon
        {
            Data = Geometry.Parse("M19 6.41 L17.59 5 L12 10.59 L6.41 5 L5 6.41 L10.59 12 L5 17.59 L6.41 19 L12 13.41 L17.59 19 L19 17.59 L13.41 12 Z"),
            Width = 12,
            Height = 12,
        };
        ToolTip.SetTip(closeButton, "Dismiss");

        // Dismissing ignores any ticked boxes and always reports an empty selection.
        closeButton.Click += (_, _) => Close(new AgentClientPickerResult(
            AgentClientPickerOutcome.Dismissed,
            Array.Empty<McpClientKind>()));

        var installButton = this.FindControl<Button>("InstallButton")!;
        installButton.Click += (_, _) =>
        {
            Close(new AgentClientPickerResult(AgentClientPickerOutcome.Install, GetSelected()));
        };
    }

    /// <summary>
    /// Chaining to this() ensures the panel and text fields are assigned before the options fill
    /// them.
    /// </summary>
    private AgentClientPickerDialog(string title, string message, IReadOnlyList<AgentClientOption> options)
        : this()
    {
        Title = title;
        _titleText.Text = title;
        SetMessageWithAgentsHint(message);
        foreach (var option in options)
        {
            var checkBox = new CheckBox
            {
                Content = option.Label,
                IsChecked = option.IsSelected,
                IsEnabled = option.IsEnabled,
            };
            _boxes[option.Kind] = checkBox;
            _clientsPanel.Children.Add(checkBox);
        }
    }

    private void SetMessageWithAgentsHint(string message)
    {
        // Trimming keeps exactly one space between the caller's message and the fixed hint that
        // follows.
        var body = message.Trim();
        _messageText.Inlines!.Clear();
        _messageText.Inlines.Add(new Run(body + " You can change this later by clicking "));
        // The inline icon mirrors the toolbar button, built for the window's current theme
        // variant.
        _messageText.Inlines.Add(new InlineUIContainer
        {
            Child = CreateAgentsIcon(16),
            BaselineAlignment = Avalonia.Media.BaselineAlignment.Center,
        });
        _messageText.Inlines.Add(new Run(" in the toolbar."));
    }

    private Control CreateAgentsIcon(double size) =>
        AgentsIconFactory.Create(size, ActualThemeVariant);

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Only a state of exactly true counts, so an indeterminate (null) box is treated as
    /// unselected.
    /// </summary>
    private List<McpClientKind> GetSelected() =>
        _boxes
            .Where(pair => pair.Value.IsChecked == true)
            .Select(pair => pair.Key)
            .ToList();

    public static async Task<AgentClientPickerResult> ShowAsync(
        Window owner,
        string title,
        string message,
        IReadOnlyList<AgentClientOption> options)
    {
        var dialog = new AgentClientPickerDialog(title, message, options);
        // ShowDialog yields null when the window closes without a result, for example from the
        // title bar.
        return await dialog.ShowDialog<AgentClientPickerResult>(owner)
               ?? new AgentClientPickerResult(
                   AgentClientPickerOutcome.Dismissed,
                   Array.Empty<McpClientKind>());
    }
}

public sealed record AgentClientPickerResult(
    AgentClientPickerOutcome Outcome,
    IReadOnlyList<McpClientKind> Selected);

public sealed record AgentClientOption(
    McpClientKind Kind,
    string Label,
    bool IsSelected,
    bool IsEnabled = true);

public enum AgentClientPickerOutcome
{
    Dismissed,
    Install
}
