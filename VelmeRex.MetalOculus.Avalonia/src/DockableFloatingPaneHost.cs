/*
 * Shows one panel in its own floating window owned by another window, and keeps that window's size
 * and position in step with a DockablePaneState. Show reuses the window or builds it on first use,
 * wraps the panel in a new bordered grid, applies the stored bounds and opens it over the owner.
 * Moving or resizing writes the bounds back into the state unless the caller's predicate says to
 * skip, then calls onBoundsChanged. A close by the user runs the Closed handler, which releases
 * the panel, clears Window and calls onClosedByUser. A close from code goes through
 * CloseSuppressingUserCallback, which raises the flag so that handler returns early. The static
 * helpers move bounds between any window and any state.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;

namespace VelmeRex.MetalOculus.Avalonia;

public sealed class DockableFloatingPaneHost(
    Control panel,
    DockablePaneState state)
{
    private readonly Control _panel = panel ?? throw new ArgumentNullException(nameof(panel));
    private readonly DockablePaneState _state = state ?? throw new ArgumentNullException(nameof(state));
    private Border? _frame;
    /// <summary>
    /// Set only while this class closes the window itself. The Closed handler checks it, so closing
    /// for docking does not call onClosedByUser.
    /// </summary>
    private bool _movingToWorkspace;

    public Window? Window { get; private set; }

    public bool IsMovingToWorkspace => _movingToWorkspace;

    public Window Show(
        Window owner,
        string title,
        WindowIcon? icon,
        IBrush background,
        double minWidth,
        double minHeight,
        Action onClosedByUser,
        Action onBoundsChanged,
        Func<bool>? suppressBoundsCapture = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(background);
        ArgumentNullException.ThrowIfNull(onClosedByUser);
        ArgumentNullException.ThrowIfNull(onBoundsChanged);

        // The window is built only when Window is null, so the callbacks and minimum sizes given
        // on a later Show are not used while an existing window is reused; title, icon and
        // background are set again below either way.
        Window window = Window ??= CreateWindow(title, icon, background, minWidth, minHeight, onClosedByUser, onBoundsChanged, suppressBoundsCapture);
        window.Title = title;
        window.Icon = icon;
        window.Background = background;
        window.Content = AttachContent(background);
        // Size comes from the state, but position is set only when both stored coordinates exist;
        // otherwise the window's position is left as it is.
        ApplyBounds(window, _state);
        // The panel may have been hidden elsewhere, for example by
        // DockablePaneCommandControls.Apply, so it is made visible again before the window
        // appears.
        _panel.IsVisible = true;
        window.Show(owner);
        window.Activate();
        return window;
    }

    public void CloseForDocking()
    {
        CloseSuppressingUserCallback();
    }

    public void CloseWithoutUserCallback()
    {
        CloseSuppressingUserCallback();
    }

    /// <summary>
    /// The panel is detached and the content cleared before Close so the panel has no parent and
    /// can be placed elsewhere. The finally block resets the flag even if Close throws, though
    /// Window then stays set.
    /// </summary>
    private void CloseSuppressingUserCallback()
    {
        if (Window == null)
            return;

        _movingToWorkspace = true;
        try
        {
            DetachContent();
            Window.Content = null;
            Window.Close();
            Window = null;
        }
        finally
        {
            _movingToWorkspace = false;
        }
    }

    /// <summary>
    /// The panel is first removed from any current parent, because an Avalonia control can have
    /// only one parent. Each call builds a new grid and border and replaces _frame. The thickness
    /// order is left, top, right, bottom, so the top edge has no border line.
    /// </summary>
    public Grid AttachContent(IBrush background)
    {
        ArgumentNullException.ThrowIfNull(background);
        DetachFromParent(_panel);

        var host = new Grid { Background = background };
        _frame = new Border
        {
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(2, 0, 2, 2),
            Child = _panel
        };
        host.Children.Add(_frame);
        return host;
    }

    /// <summary>
    /// Clearing Child frees the panel so it can be added elsewhere; nothing happens when no frame
    /// is attached.
    /// </summary>
    public void DetachContent()
    {
        if (_frame is null)
            return;

        _frame.Child = null;
        _frame = null;
    }

    public void CaptureBounds()
    {
        if (Window is null)
            return;

        CaptureBounds(Window, _state);
    }

    public static void ApplyBounds(Window window, DockablePaneState state)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(state);

        DockableFloatingPaneBounds bounds = BoundsFromState(state);
        window.Width = bounds.Width;
        window.Height = bounds.Height;
        if (bounds.X is int x && bounds.Y is int y)
            window.Position = new PixelPoint(x, y);
    }

    public static void CaptureBounds(Window window, DockablePaneState state)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(state);

        CaptureBounds(
            state,
            window.Position.X,
            window.Position.Y,
            window.Width,
            window.Height);
    }

    /// <summary>
    /// Width and height are read as stored, without normalizing. Coordinates are rounded with
    /// Math.Round, which rounds halves to even: a FloatingX of 10.6 gives 11 and 10.5 gives 10,
    /// while null stays null.
    /// </summary>
    public static DockableFloatingPaneBounds BoundsFromState(DockablePaneState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        double width = state.FloatingWidth;
        double height = state.FloatingHeight;
        int? x = state.FloatingX is double stateX ? (int?)Math.Round(stateX) : null;
        int? y = state.FloatingY is double stateY ? (int?)Math.Round(stateY) : null;
        return new DockableFloatingPaneBounds(width, height, x, y);
    }

    /// <summary>
    /// Rejecting non-finite or too-small values is left to DockablePaneState.CaptureFloatingBounds.
    /// </summary>
    public static void CaptureBounds(DockablePaneState state, double x, double y, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(state);
        state.CaptureFloatingBounds(x, y, width, height);
    }

    private Window CreateWindow(
        string title,
        WindowIcon? icon,
        IBrush background,
        double minWidth,
        double minHeight,
        Action onClosedByUser,
        Action onBoundsChanged,
        Func<bool>? suppressBoundsCapture)
    {
        var window = new Window
        {
            Title = title,
            Width = _state.FloatingWidth,
            Height = _state.FloatingHeight,
            MinWidth = minWidth,
            MinHeight = minHeight,
            Icon = icon,
            Background = background,
            CanResize = true,
            WindowDecorations = WindowDecorations.BorderOnly
        };

        // The handlers use the local window rather than the Window property, which may already
        // have been cleared or replaced.
        window.Closed += (_, _) =>
        {
            if (_movingToWorkspace)
                return;

            // Bounds are not recorded here, where the position may already read (0,0); PositionChanged
            // and Resized have kept them current. Window is cleared so the next Show builds a new
            // window.
            window.Content = null;
            DetachContent();
            Window = null;
            onClosedByUser();
        };
        window.PositionChanged += (_, _) =>
        {
            CaptureIfAllowed(window, suppressBoundsCapture);
            onBoundsChanged();
        };
        window.Resized += (_, _) =>
        {
            CaptureIfAllowed(window, suppressBoundsCapture);
            onBoundsChanged();
        };
        return window;
    }

    /// <summary>
    /// With no predicate, bounds are always captured.
    /// </summary>
    private void CaptureIfAllowed(Window window, Func<bool>? suppressBoundsCapture)
    {
        if (suppressBoundsCapture?.Invoke() == true)
            return;

        CaptureBounds(window, _state);
    }

    /// <summary>
    /// Only panel, decorator and content-control parents are handled, and the last two only when
    /// the control is their direct child; with any other parent nothing is removed.
    /// </summary>
    private static void DetachFromParent(Control control)
    {
        switch (control.Parent)
        {
            case Panel panel:
                panel.Children.Remove(control);
                break;
            case Decorator decorator when decorator.Child == control:
                decorator.Child = null;
                break;
            case ContentControl content when content.Content == control:
                content.Content = null;
                break;
        }
    }
}

/// <summary>
/// A null X or Y means no position has been recorded.
/// </summary>
public readonly record struct DockableFloatingPaneBounds(
    double Width,
    double Height,
    int? X,
    int? Y);
