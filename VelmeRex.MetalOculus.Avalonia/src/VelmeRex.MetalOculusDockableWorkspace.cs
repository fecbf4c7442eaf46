using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace VelmeRex.MetalOculus.Avalonia;

/// <summary>
/// Where a dockable pane is placed: attached on the left, attached on the right, or floating.
/// </summary>
public enum DockablePanePlacement { Left, Right, Floating }

/// <summary>
/// Which pane commands and parts are shown for the pane's current placement.
/// </summary>
public readonly record struct DockablePaneCommandState(
    bool DockLeftVisible,
    bool DockRightVisible,
    bool FloatVisible,
    bool CloseVisible,
    bool PanelVisible);

/// <summary>
/// One pane of the workspace grid. LeftSplitter sits on the panel's left edge and is used while the
/// pane is docked right; RightSplitter sits on its right edge and is used while it is docked left.
/// </summary>
public sealed record DockableWorkspacePane(
    string Id,
    int Order,
    Control Panel,
    GridSplitter LeftSplitter,
    GridSplitter RightSplitter,
    DockablePaneState State);

/// <summary>
/// Lays the workspace grid out as columns: left-docked panes with their splitters, the center, then
/// right-docked panes. Docked widths live in the pane column definitions while the grid shows them.
/// </summary>
public static class DockableWorkspaceLayout
{
    public static void Apply(Grid workspace, Control center, DockableWorkspacePane[] panes)
    {
        // Only open panes whose panel is in this grid take a column; closed and floating ones do not.
        // Each side keeps the panes' Order, which the array already has.
        var docked = panes
            .Where(pane => pane.State.IsOpen && pane.State.Placement != DockablePanePlacement.Floating && pane.Panel.Parent == workspace)
            .ToList();

        workspace.ColumnDefinitions.Clear();
        foreach (var pane in panes)
        {
            pane.LeftSplitter.IsVisible = false;
            pane.RightSplitter.IsVisible = false;
            // Avalonia's Grid throws while measuring a child whose column is past its definitions,
            // so the parts left out of this layout (a closed pane, hidden splitters) go to column 0.
            Grid.SetColumn(pane.Panel, 0);
            Grid.SetColumn(pane.LeftSplitter, 0);
            Grid.SetColumn(pane.RightSplitter, 0);
        }

        foreach (var pane in docked.Where(static pane => pane.State.Placement == DockablePanePlacement.Left))
        {
            AddColumn(workspace, pane.Panel, new GridLength(pane.State.WidthForPlacement()));
            AddColumn(workspace, pane.RightSplitter, GridLength.Auto);
            pane.RightSplitter.IsVisible = true;
        }

        AddColumn(workspace, center, GridLength.Star);

        foreach (var pane in docked.Where(static pane => pane.State.Placement == DockablePanePlacement.Right))
        {
            AddColumn(workspace, pane.LeftSplitter, GridLength.Auto);
            AddColumn(workspace, pane.Panel, new GridLength(pane.State.WidthForPlacement()));
            pane.LeftSplitter.IsVisible = true;
        }
    }

    public static void CaptureDockedWidths(Grid workspace, DockableWorkspacePane[] panes)
    {
        foreach (var pane in panes)
        {
            if (DockedColumn(workspace, pane) is { } column)
                pane.State.CaptureDockedWidth(column.Width.Value);
        }
    }

    /// <summary>
    /// Moving the splitter right widens a left-docked pane and narrows a right-docked one. The width
    /// stops at the pane's minimum dock width.
    /// </summary>
    public static void ResizeDockedPaneFromSplitterDrag(Grid workspace, DockableWorkspacePane pane, double delta)
    {
        if (DockedColumn(workspace, pane) is not { } column)
            return;

        double change = pane.State.Placement == DockablePanePlacement.Left ? delta : -delta;
        column.Width = new GridLength(Math.Max(pane.State.MinimumDockWidth, column.Width.Value + change));
    }

    private static ColumnDefinition? DockedColumn(Grid workspace, DockableWorkspacePane pane)
    {
        int index = Grid.GetColumn(pane.Panel);
        if (!pane.State.IsOpen || pane.State.Placement == DockablePanePlacement.Floating
            || pane.Panel.Parent != workspace || index >= workspace.ColumnDefinitions.Count)
        {
            return null;
        }

        var column = workspace.ColumnDefinitions[index];
        return column.Width.IsAbsolute ? column : null;
    }

    private static void AddColumn(Grid workspace, Control control, GridLength width)
    {
        Grid.SetColumn(control, workspace.ColumnDefinitions.Count);
        workspace.ColumnDefinitions.Add(new ColumnDefinition(width));
    }
}

/// <summary>
/// Moves one pane between its workspace column and its floating window, and says which commands fit
/// where it is.
/// </summary>
public sealed class DockableWorkspacePaneController(
    Grid workspace,
    Control center,
    DockableWorkspacePane pane,
    DockableWorkspacePane[] panes,
    DockableFloatingPaneHost host)
{
    public Window? FloatingWindow => host.Window;

    public void CaptureFloatingBounds() => host.CaptureBounds();

    /// <summary>
    /// Closes the floating window, keeping its bounds, and puts the panel back in the grid, shown
    /// only when the pane is open.
    /// </summary>
    public void EnsureInWorkspace(bool isOpen)
    {
        if (host.Window is not null)
        {
            host.CaptureBounds();
            host.CloseForDocking();
        }

        host.DetachContent();
        if (pane.Panel.Parent != workspace)
            workspace.Children.Add(pane.Panel);

        pane.Panel.IsVisible = isOpen;
        DockableWorkspaceLayout.Apply(workspace, center, panes);
    }

    public void DockLeft(bool isOpen)
    {
        pane.State.DockLeft();
        EnsureInWorkspace(isOpen);
    }

    public void DockRight(bool isOpen)
    {
        pane.State.DockRight();
        EnsureInWorkspace(isOpen);
    }

    public Window Float(
        Window owner,
        string title,
        WindowIcon? icon,
        IBrush background,
        double minWidth,
        double minHeight,
        Action onClosedByUser,
        Action onBoundsChanged,
        Func<bool>? suppressBoundsCapture)
    {
        pane.State.Float();
        var window = host.Show(owner, title, icon, background, minWidth, minHeight, onClosedByUser, onBoundsChanged, suppressBoundsCapture);
        DockableWorkspaceLayout.Apply(workspace, center, panes);
        return window;
    }

    /// <summary>
    /// Opens the floating window before new content goes in, and waits until it is laid out, so the
    /// content is first measured at the window's restored size.
    /// </summary>
    public async Task PrepareFloatingHostForFreshContentAsync(
        Window owner,
        string title,
        WindowIcon? icon,
        IBrush background,
        double minWidth,
        double minHeight,
        Action onClosedByUser,
        Action onBoundsChanged,
        Func<bool>? suppressBoundsCapture)
    {
        Float(owner, title, icon, background, minWidth, minHeight, onClosedByUser, onBoundsChanged, suppressBoundsCapture);
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Loaded);
    }

    public void CloseFloatingWithoutUserCallback() => host.CloseWithoutUserCallback();

    public void DetachFloatingContent() => host.DetachContent();

    /// <summary>
    /// An open pane offers every placement but its own, and Close; a closed pane offers nothing and
    /// is hidden.
    /// </summary>
    public DockablePaneCommandState CommandState(bool isOpen) => new(
        isOpen && pane.State.Placement != DockablePanePlacement.Left,
        isOpen && pane.State.Placement != DockablePanePlacement.Right,
        isOpen && pane.State.Placement != DockablePanePlacement.Floating,
        isOpen,
        isOpen);

    /// <summary>
    /// A left press on the title bar of a floating pane, outside its buttons, moves the window.
    /// </summary>
    public bool TryBeginFloatingWindowMoveDrag(Control titleBar, PointerPressedEventArgs args, Func<Control?, bool> isInsideButton)
    {
        if (host.Window is not { } window
            || !args.GetCurrentPoint(titleBar).Properties.IsLeftButtonPressed
            || isInsideButton(args.Source as Control))
        {
            return false;
        }

        window.BeginMoveDrag(args);
        args.Handled = true;
        return true;
    }
}
