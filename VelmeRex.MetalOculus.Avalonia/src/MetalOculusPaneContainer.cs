/*
 * Hosts one center control and any number of MetalOculusPane children in a Grid, letting each pane
 * be docked left, docked right, floated in its own window or closed. ConfigurePanes builds, per
 * pane in Order sequence, a registration holding two hidden splitters, a DockableWorkspacePane and
 * a controller. Every public operation reaches its pane through GetRegistration, which configures
 * lazily on first use, changes pane state through the controller and then calls ApplyLayout.
 * Detaching from the visual tree disposes all handlers, removes the splitters and returns the
 * container to unconfigured.
 */
#pragma warning disable RW0004

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace VelmeRex.MetalOculus.Avalonia;

public sealed class MetalOculusPaneContainer : Grid
{
    /// <summary>
    /// Keyed by pane instance and holds everything DisposeRegistrations must undo for that pane.
    /// </summary>
    private readonly Dictionary<MetalOculusPane, PaneRegistration> _registrations = [];
    /// <summary>
    /// Sorted by Order; the same array is handed to every controller and to
    /// DockableWorkspaceLayout, and reconfiguring replaces it with a new one.
    /// </summary>
    private DockableWorkspacePane[] _workspacePanes = [];
    private Control? _center;
    /// <summary>
    /// Stays false until ConfigurePanes finishes; EnsureConfigured uses it to trigger lazy setup.
    /// </summary>
    private bool _configured;

    public void ConfigurePanes()
    {
        // Releasing the previous registrations first means a repeated call removes old splitters
        // and handlers instead of stacking a second set.
        DisposeRegistrations();

        var panes = Children.OfType<MetalOculusPane>().OrderBy(static pane => pane.Order).ToList();
        // Splitters are excluded because CreateRegistration adds them to Children, so the center
        // is the first child that is neither a pane nor a splitter.
        _center = Children.FirstOrDefault(static child => child is not MetalOculusPane and not GridSplitter)
            ?? throw new InvalidOperationException("MetalOculusPaneContainer requires one non-pane center control.");

        var workspacePanes = new List<DockableWorkspacePane>();

        foreach (var pane in panes)
        {
            pane.ApplyDefaultState();
            pane.AttachToContainer(this);

            var registration = CreateRegistration(pane);
            _registrations[pane] = registration;
            workspacePanes.Add(registration.WorkspacePane);
        }

        // The full list must exist before any controller is built, because each controller
        // receives all workspace panes.
        _workspacePanes = workspacePanes.ToArray();

        foreach (var registration in _registrations.Values)
        {
            registration.Controller = new DockableWorkspacePaneController(
                this,
                _center,
                registration.WorkspacePane,
                _workspacePanes,
                new DockableFloatingPaneHost(registration.Pane, registration.Pane.State));

            // The returned disposables are kept so DisposeRegistrations can detach both splitter
            // controllers.
            registration.SplitterControllers.Add(DockablePaneSplitterController.Attach(
                registration.LeftSplitter,
                registration.WorkspacePane,
                CaptureDockedWidths,
                registration.Pane.NotifyLayoutChangedAsync));
            registration.SplitterControllers.Add(DockablePaneSplitterController.Attach(
                registration.RightSplitter,
                registration.WorkspacePane,
                CaptureDockedWidths,
                registration.Pane.NotifyLayoutChangedAsync));

            AttachPaneCommands(registration.Pane);
        }

        // Set before ApplyLayout, whose EnsureConfigured call would otherwise re-enter
        // ConfigurePanes.
        _configured = true;
        ApplyLayout();
    }

    /// <summary>
    /// Null when the pane currently has no floating window, which Show relies on to choose between
    /// activating and creating one.
    /// </summary>
    public Window? FloatingWindow(MetalOculusPane pane) => GetRegistration(pane).Controller.FloatingWindow;

    public void CaptureDockedWidths()
    {
        EnsureConfigured();
        DockableWorkspaceLayout.CaptureDockedWidths(this, _workspacePanes);
    }

    public void CaptureFloatingBounds(MetalOculusPane pane) => GetRegistration(pane).Controller.CaptureFloatingBounds();

    public void CaptureAllFloatingBounds()
    {
        EnsureConfigured();

        foreach (var registration in _registrations.Values)
        {
            registration.Controller.CaptureFloatingBounds();
        }
    }

    public void EnsureInWorkspace(MetalOculusPane pane)
    {
        GetRegistration(pane).Controller.EnsureInWorkspace(pane.IsOpen);
        ApplyLayout();
    }

    public void Show(MetalOculusPane pane)
    {
        ArgumentNullException.ThrowIfNull(pane);

        pane.SetIsOpenFromContainer(true);
        pane.State.IsOpen = true;

        // A floating pane with a live window is just relaid out and activated; one without a
        // window gets a new one through Float. Any other placement goes back into the workspace.
        if (pane.State.Placement == DockablePanePlacement.Floating)
        {
            var existingWindow = FloatingWindow(pane);
            if (existingWindow is not null)
            {
                ApplyLayout();
                existingWindow.Activate();
                return;
            }

            Float(pane);
            return;
        }

        EnsureInWorkspace(pane);
    }

    public async Task ShowAsync(MetalOculusPane pane)
    {
        // Preparation returns immediately unless the pane is floating without a window, so
        // ShowAsync behaves like Show in every other case.
        await PrepareFloatingHostForFreshContentAsync(pane);
        Show(pane);
    }

    public void DockLeft(MetalOculusPane pane)
    {
        var registration = GetRegistration(pane);
        // The pane is marked open before the controller call, so the controller receives the
        // updated IsOpen.
        pane.SetIsOpenFromContainer(true);
        registration.Controller.DockLeft(pane.IsOpen);
        ApplyLayout();
    }

    public void DockRight(MetalOculusPane pane)
    {
        var registration = GetRegistration(pane);
        pane.SetIsOpenFromContainer(true);
        registration.Controller.DockRight(pane.IsOpen);
        ApplyLayout();
    }

    public Window Float(MetalOculusPane pane)
    {
        var registration = GetRegistration(pane);
        pane.SetIsOpenFromContainer(true);

        var owner = OwnerWindow();
        // Closing the window routes to RequestClose(false), and layout changes start
        // NotifyLayoutChangedAsync without awaiting it.
        var window = registration.Controller.Float(
            owner,
            pane.WindowTitle,
            owner.Icon,
            FloatingBackgroundFor(pane, owner),
            pane.FloatingMinWidth,
            pane.FloatingMinHeight,
            () => pane.RequestClose(false),
            () => _ = pane.NotifyLayoutChangedAsync(),
            pane.SuppressBoundsCapture);
        ApplyLayout();
        return window;
    }

    public async Task PrepareFloatingHostForFreshContentAsync(MetalOculusPane pane)
    {
        var registration = GetRegistration(pane);
        // Only a floating pane whose window does not exist yet needs a host prepared.
        if (pane.State.Placement != DockablePanePlacement.Floating || registration.Controller.FloatingWindow is not null)
        {
            return;
        }

        var owner = OwnerWindow();
        await registration.Controller.PrepareFloatingHostForFreshContentAsync(
            owner,
            pane.WindowTitle,
            owner.Icon,
            FloatingBackgroundFor(pane, owner),
            pane.FloatingMinWidth,
            pane.FloatingMinHeight,
            () => pane.RequestClose(false),
            () => _ = pane.NotifyLayoutChangedAsync(),
            pane.SuppressBoundsCapture);
        ApplyLayout();
    }

    public void CloseFloatingWithoutUserCallback(MetalOculusPane pane) =>
        GetRegistration(pane).Controller.CloseFloatingWithoutUserCallback();

    public void DetachFloatingContent(MetalOculusPane pane) =>
        GetRegistration(pane).Controller.DetachFloatingContent();

    public void Close(MetalOculusPane pane, bool closeFloatingWindow = true)
    {
        ArgumentNullException.ThrowIfNull(pane);

        // Widths and floating bounds are captured before anything is closed or detached, so the
        // saved sizes reflect the last visible layout.
        CaptureDockedWidths();
        CaptureFloatingBounds(pane);
        // When false, the floating window is left as is and only its content is detached.
        if (closeFloatingWindow)
        {
            CloseFloatingWithoutUserCallback(pane);
        }

        DetachFloatingContent(pane);
        pane.SetIsOpenFromContainer(false);
        pane.State.Close();
        EnsureInWorkspace(pane);
        ApplyLayout();
    }

    public void ApplyLayout()
    {
        EnsureConfigured();

        foreach (var registration in _registrations.Values)
        {
            // The pane's IsOpen is the value copied into its State on every pass.
            registration.Pane.State.IsOpen = registration.Pane.IsOpen;
            registration.Pane.ApplyCommandState(registration.Controller.CommandState(registration.Pane.IsOpen));
        }

        // _center is non-null here because EnsureConfigured ran ConfigurePanes, which throws when
        // no center exists.
        DockableWorkspaceLayout.Apply(this, _center!, _workspacePanes);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // After detaching, the next public call reconfigures through EnsureConfigured.
        DisposeRegistrations();
        base.OnDetachedFromVisualTree(e);
    }

    private PaneRegistration CreateRegistration(MetalOculusPane pane)
    {
        // Each pane gets its own pair of splitters, added as Grid children but hidden until the
        // layout shows them.
        var leftSplitter = CreateSplitter();
        var rightSplitter = CreateSplitter();

        Children.Add(leftSplitter);
        Children.Add(rightSplitter);

        // A blank PaneId falls back to the order, so a pane with Order 2 becomes "pane-2".
        var workspacePane = new DockableWorkspacePane(
            string.IsNullOrWhiteSpace(pane.PaneId) ? $"pane-{pane.Order}" : pane.PaneId,
            pane.Order,
            pane,
            leftSplitter,
            rightSplitter,
            pane.State);
        return new PaneRegistration(pane, leftSplitter, rightSplitter, workspacePane);
    }

    /// <summary>
    /// Adds five handlers to the pane's disposable list: dock left, dock right, float, close and
    /// title-bar press.
    /// </summary>
    private void AttachPaneCommands(MetalOculusPane pane)
    {
        // The handlers are released with the splitters, so a later ConfigurePanes does not add a
        // second set.
        var handlers = _registrations[pane].SplitterControllers;
        handlers.Add(pane.DockLeftButton.AddDisposableHandler(Button.ClickEvent, (_, _) => pane.DockLeft()));
        handlers.Add(pane.DockRightButton.AddDisposableHandler(Button.ClickEvent, (_, _) => pane.DockRight()));
        // Float clicks do nothing while the pane is closed.
        handlers.Add(pane.FloatButton.AddDisposableHandler(Button.ClickEvent, (_, _) =>
        {
            if (!pane.IsOpen)
            {
                return;
            }

            pane.Float();
        }));
        handlers.Add(pane.CloseButton.AddDisposableHandler(Button.ClickEvent, (_, _) => pane.RequestClose(true)));

        // A title-bar press may start moving the floating window; IsPointerInsideButton lets the
        // controller skip presses that land on a title-bar button.
        handlers.Add(pane.TitleBar.AddDisposableHandler(InputElement.PointerPressedEvent, (_, args) => TryBeginFloatingWindowMoveDrag(pane, args)));
    }

    private bool TryBeginFloatingWindowMoveDrag(MetalOculusPane pane, PointerPressedEventArgs args) =>
        GetRegistration(pane).Controller.TryBeginFloatingWindowMoveDrag(
            pane.TitleBar,
            args,
            IsPointerInsideButton);

    private PaneRegistration GetRegistration(MetalOculusPane pane)
    {
        ArgumentNullException.ThrowIfNull(pane);
        EnsureConfigured();

        if (_registrations.TryGetValue(pane, out var registration))
        {
            return registration;
        }

        // A pane that was not a child when ConfigurePanes ran has no registration and ends here.
        throw new InvalidOperationException($"Pane '{pane.PaneId}' is not registered in this MetalOculusPaneContainer.");
    }

    private void EnsureConfigured()
    {
        if (!_configured)
        {
            ConfigurePanes();
        }
    }

    private void DisposeRegistrations()
    {
        foreach (var registration in _registrations.Values)
        {
            foreach (var disposable in registration.SplitterControllers)
            {
                disposable.Dispose();
            }

            // Removing the splitters keeps the center search and the Grid free of orphaned
            // splitters after a reconfigure.
            Children.Remove(registration.LeftSplitter);
            Children.Remove(registration.RightSplitter);
            registration.Pane.DetachFromContainer(this);
        }

        _registrations.Clear();
        _workspacePanes = [];
        _configured = false;
    }

    private Window OwnerWindow() =>
        TopLevel.GetTopLevel(this) as Window ??
        throw new InvalidOperationException("MetalOculusPaneContainer must be attached to a Window before floating panes.");

    /// <summary>
    /// The pane's own background wins, then the owner window's, then transparent.
    /// </summary>
    private static IBrush FloatingBackgroundFor(MetalOculusPane pane, Window owner) =>
        pane.FloatingBackground ??
        owner.Background ??
        Brushes.Transparent;

    /// <summary>
    /// Eight units wide and hidden; DockableWorkspaceLayout decides when each splitter is shown.
    /// </summary>
    private static GridSplitter CreateSplitter() => new()
    {
        Width = 8,
        MinWidth = 8,
        IsVisible = false,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
        Background = Brushes.Transparent,
    };

    /// <summary>
    /// Walks up the parent chain from the hit control, itself included, and returns true at the
    /// first Button.
    /// </summary>
    private static bool IsPointerInsideButton(Control? control)
    {
        while (control is not null)
        {
            if (control is Button)
            {
                return true;
            }

            control = control.Parent as Control;
        }

        return false;
    }

    private sealed class PaneRegistration(
        MetalOculusPane pane,
        GridSplitter leftSplitter,
        GridSplitter rightSplitter,
        DockableWorkspacePane workspacePane)
    {
        public MetalOculusPane Pane { get; } = pane;
        public GridSplitter LeftSplitter { get; } = leftSplitter;
        public GridSplitter RightSplitter { get; } = rightSplitter;
        public DockableWorkspacePane WorkspacePane { get; } = workspacePane;
        /// <summary>
        /// Holds every disposable for the pane: both splitter controllers and the five command
        /// handlers.
        /// </summary>
        public List<IDisposable> SplitterControllers { get; } = [];
        /// <summary>
        /// Null until the second loop in ConfigurePanes assigns it.
        /// </summary>
        public DockableWorkspacePaneController Controller { get; set; } = null!;
    }
}
