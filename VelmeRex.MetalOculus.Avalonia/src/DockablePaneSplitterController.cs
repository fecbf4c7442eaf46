/*
 * Turns pointer drags on a GridSplitter into width changes for one docked pane. A left-button
 * press while the splitter sits in a Grid starts a drag and captures the pointer. Each move
 * measures horizontal travel in the grid's coordinates since the last applied point, passes it to
 * DockableWorkspaceLayout.ResizeDockedPaneFromSplitterDrag and calls captureLayout. A release or a
 * loss of capture ends the drag and awaits saveLayoutAsync. Instances come only from Attach, and
 * Dispose removes the four handlers.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace VelmeRex.MetalOculus.Avalonia;

public sealed class DockablePaneSplitterController : IDisposable
{
    private readonly GridSplitter _splitter;
    private readonly DockableWorkspacePane _pane;
    private readonly Action _captureLayout;
    private readonly Func<Task> _saveLayoutAsync;
    private double? _previousWorkspaceX;
    private bool _isDragging;
    private bool _isDisposed;

    private DockablePaneSplitterController(
        GridSplitter splitter,
        DockableWorkspacePane pane,
        Action captureLayout,
        Func<Task> saveLayoutAsync)
    {
        _splitter = splitter;
        _pane = pane;
        _captureLayout = captureLayout;
        _saveLayoutAsync = saveLayoutAsync;

        // handledEventsToo lets these handlers run even after other code marks the event handled.
        // With both phases listed, one event can reach a handler twice; the _isDragging checks and
        // the zero-delta check make the second call harmless.
        _splitter.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        _splitter.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        _splitter.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        _splitter.AddHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    public static DockablePaneSplitterController Attach(
        GridSplitter splitter,
        DockableWorkspacePane pane,
        Action captureLayout,
        Func<Task> saveLayoutAsync)
    {
        ArgumentNullException.ThrowIfNull(splitter);
        ArgumentNullException.ThrowIfNull(pane);
        ArgumentNullException.ThrowIfNull(captureLayout);
        ArgumentNullException.ThrowIfNull(saveLayoutAsync);
        return new DockablePaneSplitterController(splitter, pane, captureLayout, saveLayoutAsync);
    }

    /// <summary>
    /// Repeated calls do nothing after the first.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        _splitter.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        _splitter.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
        _splitter.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        _splitter.RemoveHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost);
        _isDisposed = true;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        if (!args.GetCurrentPoint(_splitter).Properties.IsLeftButtonPressed
            || _splitter.Parent is not Grid workspace)
        {
            return;
        }

        _isDragging = true;
        // X is taken relative to the parent grid rather than the splitter, because the splitter
        // itself moves as the pane resizes.
        _previousWorkspaceX = args.GetPosition(workspace).X;
        args.Pointer.Capture(_splitter);
        args.Handled = true;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs args)
    {
        // Moves are ignored when no drag is running, when the left button is no longer down or
        // when the splitter is no longer in a Grid.
        if (!_isDragging || _previousWorkspaceX is not { } previousWorkspaceX
            || !args.GetCurrentPoint(_splitter).Properties.IsLeftButtonPressed
            || _splitter.Parent is not Grid workspace)
        {
            return;
        }

        double workspaceX = args.GetPosition(workspace).X;
        // For example, a previous X of 400 and a current X of 412 give a delta of 12, and 412
        // becomes the new reference. A zero delta changes nothing and keeps the old reference.
        double delta = workspaceX - previousWorkspaceX;
        if (Math.Abs(delta) > 0)
        {
            DockableWorkspaceLayout.ResizeDockedPaneFromSplitterDrag(workspace, _pane, delta);
            _captureLayout();
            _previousWorkspaceX = workspaceX;
        }

        args.Handled = true;
    }

    private async void OnPointerReleased(object? sender, PointerReleasedEventArgs args)
    {
        if (!_isDragging)
            return;

        // The drag is ended before capture is released, so the capture-lost event that releasing
        // can raise finds _isDragging false and does not save a second time.
        EndDrag(args);
        args.Pointer.Capture(null);
        await _saveLayoutAsync();
    }

    /// <summary>
    /// Covers a drag that ends without a release, such as capture being taken by another element;
    /// the layout is still saved.
    /// </summary>
    private async void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs args)
    {
        if (!_isDragging)
            return;

        EndDrag(args);
        await _saveLayoutAsync();
    }

    private void EndDrag(RoutedEventArgs args)
    {
        _isDragging = false;
        // Clearing the reference point keeps a later move from measuring against a stale position.
        _previousWorkspaceX = null;
        args.Handled = true;
    }
}
