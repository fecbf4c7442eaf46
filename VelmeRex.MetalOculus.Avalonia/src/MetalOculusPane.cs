using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace VelmeRex.MetalOculus.Avalonia;

/// <summary>
/// A pane of a MetalOculusPaneContainer: a title bar with dock-left, dock-right, float and close
/// buttons above the pane content. The pane builds these parts itself; the container wires the
/// buttons and moves the pane between its docked column and its floating window.
/// </summary>
public sealed class MetalOculusPane : UserControl
{
    private readonly Border _titleBar;
    private readonly Button _titleButton;
    private readonly Border _headerHost;
    private readonly Border _contentHost;
    private readonly DockablePaneCommandControls _commands;
    private MetalOculusPaneContainer? _container;

    public MetalOculusPane()
    {
        DockLeftButton = CreateCommandButton("⇤", "Dock left");
        DockRightButton = CreateCommandButton("⇥", "Dock right");
        FloatButton = CreateCommandButton("❐", "Float");
        CloseButton = CreateCommandButton("✕", "Close");
        _titleButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 2),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _titleButton.Click += (_, _) => TitleClicked?.Invoke(this, EventArgs.Empty);
        _headerHost = new Border { VerticalAlignment = VerticalAlignment.Center };

        var commands = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Children = { DockLeftButton, DockRightButton, FloatButton, CloseButton }
        };
        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        titleRow.Children.Add(_headerHost);
        Grid.SetColumn(_titleButton, 1);
        titleRow.Children.Add(_titleButton);
        Grid.SetColumn(commands, 2);
        titleRow.Children.Add(commands);

        // The title bar is given a background so a press anywhere on it can start a window move.
        _titleBar = new Border
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(6, 4),
            Child = titleRow
        };
        DockPanel.SetDock(_titleBar, Dock.Top);
        _contentHost = new Border();
        Content = new DockPanel { Children = { _titleBar, _contentHost } };

        _commands = new DockablePaneCommandControls(DockLeftButton, DockRightButton, FloatButton, CloseButton, this);
        // A pane is closed until it is shown, so it takes no room before that.
        IsVisible = false;
    }

    public event EventHandler? TitleClicked;

    public event EventHandler<MetalOculusPaneCloseRequestedEventArgs>? CloseRequested;

    /// <summary>
    /// Identifies the pane in the container's layout; when blank the container uses "pane-{Order}".
    /// </summary>
    public string? PaneId { get; set; }

    public int Order { get; set; }

    public DockablePaneState State { get; } = new();

    public bool IsOpen { get; private set; }

    public string Title
    {
        get => _titleButton.Content as string ?? string.Empty;
        set => _titleButton.Content = value;
    }

    public string? TitleToolTip
    {
        get => ToolTip.GetTip(_titleButton) as string;
        set => ToolTip.SetTip(_titleButton, value);
    }

    /// <summary>
    /// Title of the floating window when the pane floats.
    /// </summary>
    public string WindowTitle => Title;

    /// <summary>
    /// Extra controls shown at the start of the title bar, such as a back button.
    /// </summary>
    public Control? HeaderContent
    {
        get => _headerHost.Child;
        set => _headerHost.Child = value;
    }

    public Control? PaneContent
    {
        get => _contentHost.Child;
        set => _contentHost.Child = value;
    }

    public IBrush? FloatingBackground { get; set; }

    public double FloatingMinWidth => State.MinimumFloatingSize;

    public double FloatingMinHeight => State.MinimumFloatingSize;

    /// <summary>
    /// While this returns true, moving or resizing the floating window leaves the stored bounds as
    /// they are.
    /// </summary>
    public Func<bool>? SuppressBoundsCapture { get; set; }

    /// <summary>
    /// Saves the layout; called after splitter drags and floating window moves.
    /// </summary>
    public Func<Task>? SaveLayoutAsync { get; set; }

    public Button DockLeftButton { get; }

    public Button DockRightButton { get; }

    public Button FloatButton { get; }

    public Button CloseButton { get; }

    public Control TitleBar => _titleBar;

    public Window? FloatingWindow => _container?.FloatingWindow(this);

    private MetalOculusPaneContainer Container =>
        _container ?? throw new InvalidOperationException("MetalOculusPane must be configured in a MetalOculusPaneContainer first.");

    public async Task ShowAsync(Control content)
    {
        PaneContent = content;
        await Container.ShowAsync(this);
    }

    public void DockLeft() => Container.DockLeft(this);

    public void DockRight() => Container.DockRight(this);

    public void Float() => Container.Float(this);

    public void Close(bool closeFloatingWindow) => Container.Close(this, closeFloatingWindow);

    /// <summary>
    /// Closes the pane and tells the owner. closeFloatingWindow is false when the user already closed
    /// the floating window.
    /// </summary>
    public void RequestClose(bool closeFloatingWindow)
    {
        Close(closeFloatingWindow);
        CloseRequested?.Invoke(this, new MetalOculusPaneCloseRequestedEventArgs());
    }

    /// <summary>
    /// Takes the current docked widths and floating bounds into State and returns a copy of it.
    /// </summary>
    public DockablePaneState CaptureLayout()
    {
        if (_container is not null)
        {
            _container.CaptureDockedWidths();
            _container.CaptureFloatingBounds(this);
        }

        return State.Copy();
    }

    /// <summary>
    /// Takes a saved layout and lays the pane out again. Whether the pane is open stays as it is,
    /// because the container's layout pass takes that from the pane.
    /// </summary>
    public void RestoreLayout(DockablePaneState state)
    {
        State.CopyFrom(state);
        _container?.ApplyLayout();
    }

    public Task NotifyLayoutChangedAsync() => SaveLayoutAsync?.Invoke() ?? Task.CompletedTask;

    public void SetPaneBrushes(IBrush appBackground, IBrush surface, IBrush divider)
    {
        Background = appBackground;
        _titleBar.Background = surface;
        _titleBar.BorderBrush = divider;
    }

    public void ApplyCommandState(DockablePaneCommandState state) => _commands.Apply(state);

    public void SetIsOpenFromContainer(bool isOpen) => IsOpen = isOpen;

    /// <summary>
    /// Brings State in line with the pane before the container first lays it out.
    /// </summary>
    public void ApplyDefaultState() => State.IsOpen = IsOpen;

    public void AttachToContainer(MetalOculusPaneContainer container) => _container = container;

    public void DetachFromContainer(MetalOculusPaneContainer container)
    {
        if (_container == container)
            _container = null;
    }

    private static Button CreateCommandButton(string glyph, string toolTip)
    {
        var button = new Button
        {
            Content = glyph,
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(button, toolTip);
        return button;
    }
}

public sealed class MetalOculusPaneCloseRequestedEventArgs : EventArgs;
