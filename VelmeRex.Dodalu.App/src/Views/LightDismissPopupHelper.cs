/*
 * Opens popups as soft modals over an owner window, either beside a launcher control or centered,
 * sized by measuring the content against the window minus margins at the active zoom. Each open
 * popup is recorded in a shared stack guarded by a lock, and the last entry counts as topmost. One
 * watch per window tunnels pointer presses and Escape from the window and from each popup's visual
 * ancestors. Outside presses close non-sticky popups from the top down, while Escape closes only
 * the top one. An open hosted ComboBox dropdown blocks both, and a short tick window after a
 * dropdown closes keeps the same press from reaching the card. After opening, dispatcher passes
 * re-measure the height and swap between plain content and a ScrollViewer, and window resizes
 * queue a reposition of every open popup for that window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelmeRex.Dodalu.App.Models;
using System.Threading.Tasks;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>Opens a soft-modal <see cref="Popup"/> with Escape, focus-loss, and outside-press dismiss. Hosted <c>ComboBox</c> dropdowns run as nested popups stacked above the soft-modal host, preserving full ComboBox interaction inside cards and dialogs.</summary>
public static class LightDismissPopupHelper
{
    /// <summary>
    /// Margin in DIPs kept between a popup and each window edge. The popup budget is the window
    /// minus two margins (a 1000-wide window gives 900 at zoom 1), and the same margin also feeds
    /// the centering clamp, the side spaces and the window-size floor.
    /// </summary>
    public const double EdgeMargin = 50;
    /// <summary>
    /// Vertical distance between launcher and popup, applied as the placement offset and subtracted
    /// from the space above and below.
    /// </summary>
    private const double LauncherGap = 8;

    /// <summary>
    /// Guards Stack and WindowWatches. Callers copy entries with ToList under the lock and close
    /// popups outside it, because Close runs the Closed handler, which takes the lock again in
    /// Unregister.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Entries in registration order, so the last open entry is the topmost soft modal; an entry
    /// leaves only through its popup's Closed handler.
    /// </summary>
    private static readonly List<ManagedPopup> Stack = new();
    /// <summary>
    /// One watch per owner window holding its tunnel handlers; it is removed once the window has no
    /// stack entries left.
    /// </summary>
    private static readonly Dictionary<Window, WindowWatch> WindowWatches = new();

    /// <summary>
    /// Re-entrancy flag set while an outside press or Escape closes popups, so input raised during
    /// Close returns early instead of closing more popups.
    /// </summary>
    private static bool _dismissing;
    /// <summary>Prevents bubbling Escape from also dismissing a host window or ancestor modal after a soft modal consumed it.</summary>
    private static KeyEventArgs? _escapeDismissEvent;
    /// <summary>Extends overlay grace after hosted ComboBox dismissal so the same outside press cannot dismiss the card popup underneath.</summary>
    private static long _suppressOutsideDismissUntilTick;

    /// <summary>Shows soft modal anchored to <paramref name="launcher"/>; picks left/right and up/down sides from the scaled viewport so the card stays fully inside the window when possible.</summary>
    public static Popup ShowNear(
        Window owner,
        Control launcher,
        Control content,
        double minWidth = 240,
        double minHeight = 80,
        Action? onClosed = null,
        bool isLightDismissEnabled = true)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(content);

        // The plan is computed before the host exists, because BuildSizedPopupHost decides on a
        // ScrollViewer and a zoom transform from it.
        var plan = MeasureAndPlace(owner, launcher, content, minWidth, minHeight);
        var host = BuildSizedPopupHost(content, plan);
        // Shared mutable state: the placement callback reads runtime.Plan each time the popup is
        // placed, so a later reposition that replaces Plan moves the popup without swapping the
        // callback.
        var runtime = new SoftModalRuntime
        {
            Plan = plan,
            Host = host,
            Content = content,
            MinWidth = minWidth,
            MinHeight = minHeight,
            IsCentered = false,
            Launcher = launcher,
        };

        // The popup's own light dismiss stays off whatever the argument says; dismissal is done by
        // the window watch, and isLightDismissEnabled only decides stickiness.
        var popup = new Popup
        {
            Child = host,
            PlacementTarget = launcher,
            Placement = PlacementMode.Custom,
            CustomPopupPlacementCallback = (placement) => ApplyLauncherPlacement(placement, runtime.Plan),
            HorizontalOffset = 0,
            VerticalOffset = 0,
            IsLightDismissEnabled = false,
            PlacementConstraintAdjustment = PopupPositionerConstraintAdjustment.SlideX | PopupPositionerConstraintAdjustment.SlideY |
                                            PopupPositionerConstraintAdjustment.FlipX | PopupPositionerConstraintAdjustment.FlipY,
            WindowManagerAddShadowHint = false,
            ShouldUseOverlayLayer = true,
            Topmost = false
        };
        runtime.Popup = popup;

        // A sticky entry stops outside-press dismissal for itself and everything beneath it, but
        // Escape still closes it because TryDismissTopSoftModal never checks IsSticky.
        Register(popup, owner, sticky: !isLightDismissEnabled, onClosed, runtime);
        // Runs after Register so the popup is already open when the first correction pass checks
        // IsOpen.
        ScheduleSizeCorrection(runtime);
        return popup;
    }

    /// <summary>Opens soft modal and returns a task from its button; a dismiss without a button resolves <paramref name="resolveDismissResult"/>. Falls back to a centered popup when the launcher is missing or detached.</summary>
    public static LightDismissPopupSession<T> ShowNearAsync<T>(
        Window owner,
        Control? launcher,
        Control content,
        Func<T> resolveDismissResult,
        double minWidth = 240,
        double minHeight = 80)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(resolveDismissResult);

        // Continuations run asynchronously, so code awaiting the task does not execute inline
        // inside the popup's Closed handler.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // settled makes Complete accept only the first result; explicitComplete tells OnClosed
        // whether to keep that result or ask resolveDismissResult.
        var settled = false;
        var explicitComplete = false;
        T pending = default!;
        Popup? popup = null;

        // Called last in the Closed handler. For a button, Complete stores the result and closes,
        // so this delivers it; for Escape or an outside press, explicitComplete is still false and
        // the dismiss result is computed here. TrySetResult ignores a second completion.
        void OnClosed()
        {
            if (!explicitComplete)
                pending = resolveDismissResult();
            tcs.TrySetResult(pending);
        }

        void Complete(T result)
        {
            if (settled) return;
            settled = true;
            explicitComplete = true;
            pending = result;
            popup?.Close();
        }

        // Launcher placement needs the launcher's screen position, so a null or detached launcher
        // falls back to the centered layout.
        popup = launcher == null || !launcher.IsAttachedToVisualTree()
            ? ShowCentered(owner, content, minWidth, minHeight, OnClosed)
            : ShowNear(owner, launcher, content, minWidth, minHeight, OnClosed);

        // The session carries Complete, so a button in the content can finish the task with its
        // own result.
        return new LightDismissPopupSession<T>(popup, tcs.Task, Complete);
    }

    /// <summary>Opens soft modal and returns a task from its button (a dismiss without a button returns <paramref name="dismissResult"/>).</summary>
    public static LightDismissPopupSession<T> ShowNearAsync<T>(
        Window owner,
        Control? launcher,
        Control content,
        T dismissResult,
        double minWidth = 240,
        double minHeight = 80) =>
        ShowNearAsync<T>(owner, launcher, content, () => dismissResult, minWidth, minHeight);

    /// <summary>
    /// Releases an open editor's attachment to its current Kanban launcher so the launcher can rebuild.
    /// The editor remains open and later re-anchors to its refreshed visual tree.
    /// </summary>
    public static void ReleaseLiveEditorLauncher(Window owner)
    {
        // The editor is found among open entries of this window, topmost first.
        ArgumentNullException.ThrowIfNull(owner);
        var entry = FindLiveEditor(owner);
        var popup = entry?.Popup;
        if (popup == null || !popup.IsOpen)
            return;

        // Pointing both the runtime launcher and PlacementTarget at the owner keeps later
        // repositioning and focus restore away from the launcher being rebuilt; the stack entry
        // and the open popup are left as they are.
        entry!.Runtime.Launcher = owner;
        popup.PlacementTarget = owner;
    }

    /// <summary>Re-anchors an already-open editor after its launcher area has been rebuilt.</summary>
    public static void ReanchorLiveEditor(Window owner, Control? launcher)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var entry = FindLiveEditor(owner);
        var popup = entry?.Popup;
        // Re-anchoring needs the new launcher's screen coordinates, so it does nothing until that
        // launcher is attached.
        if (popup == null || !popup.IsOpen || launcher == null || !launcher.IsAttachedToVisualTree())
            return;

        // Clearing IsCentered makes RepositionManagedPopup take the launcher path from now on.
        entry!.Runtime.IsCentered = false;
        entry.Runtime.Launcher = launcher;
        popup.PlacementTarget = launcher;
        popup.Placement = PlacementMode.Custom;
        RepositionManagedPopup(entry);
        // The popup's visual ancestors can change with the new target, so overlay handlers are
        // rewired.
        RefreshOverlayWatches(owner);
    }

    private static ManagedPopup? FindLiveEditor(Window owner)
    {
        // Searches from the top of the stack, so the most recently opened live editor of this
        // window wins.
        lock (Gate)
            return Stack.LastOrDefault(entry =>
                ReferenceEquals(entry.Owner, owner) && entry.Popup.IsOpen && IsLiveCardEditor(entry.Content));
    }

    private static bool IsLiveCardEditor(Control content) =>
        content is CardEditDialog or BucketCreateDialog or ColumnEditDialog;

    /// <summary>Centered soft-modal overlay (About, app menu) that scrolls if needed and stays on screen.</summary>
    public static Popup ShowCentered(
        Window owner,
        Control content,
        double minWidth = 240,
        double minHeight = 80,
        Action? onClosed = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(content);

        // Both sizes are floored at the minimum plus two margins, so the budget below never drops
        // under the minimum size.
        var windowW = ResolveWindowWidth(owner, minWidth);
        var windowH = ResolveWindowHeight(owner, minHeight);
        var zoom = UiZoomLevels.Normalize(UiZoomLevels.Active);
        var (maxW, maxH) = LogicalPopupBudget(windowW, windowH, minWidth, minHeight, zoom);
        var plan = MeasurePopupSize(content, maxW, maxH, minWidth, minHeight, openRight: true, openDown: true, zoom);
        var host = BuildSizedPopupHost(content, plan);

        var popupW = plan.Width * plan.Zoom;
        var popupH = plan.Height * plan.Zoom;
        // Example: a 1200x800 window and a 400x300 scaled popup give x = max(50, 400) = 400 and y
        // = max(50, 250) = 250. The clamp upper bounds are max(50, 750) and max(50, 450), so both
        // stay; a popup wider than the window minus margins is pinned to x = 50.
        var x = Math.Max(EdgeMargin, (windowW - popupW) / 2);
        var y = Math.Max(EdgeMargin, (windowH - popupH) / 2);
        x = Math.Clamp(x, EdgeMargin, Math.Max(EdgeMargin, windowW - EdgeMargin - popupW));
        y = Math.Clamp(y, EdgeMargin, Math.Max(EdgeMargin, windowH - EdgeMargin - popupH));

        var runtime = new SoftModalRuntime
        {
            Plan = plan,
            Host = host,
            Content = content,
            MinWidth = minWidth,
            MinHeight = minHeight,
            IsCentered = true,
            Launcher = null,
            CenterX = x,
            CenterY = y,
        };

        // Anchoring the owner's top-left with bottom-right gravity makes the offsets act as the
        // popup's top-left corner. With no constraint adjustment, the clamped position is used as
        // computed.
        var popup = new Popup
        {
            Child = host,
            PlacementTarget = owner,
            Placement = PlacementMode.AnchorAndGravity,
            PlacementAnchor = PopupAnchor.TopLeft,
            PlacementGravity = PopupGravity.BottomRight,
            HorizontalOffset = x,
            VerticalOffset = y,
            IsLightDismissEnabled = false,
            PlacementConstraintAdjustment = PopupPositionerConstraintAdjustment.None,
            WindowManagerAddShadowHint = false,
            ShouldUseOverlayLayer = true,
            Topmost = false
        };
        runtime.Popup = popup;

        // Centered popups always start non-sticky; SetSticky can pin them later.
        Register(popup, owner, sticky: false, onClosed, runtime);
        ScheduleSizeCorrection(runtime);
        return popup;
    }

    /// <summary>Late-bind chrome onto an already-constructed content root (borderThickness=0 so the outer accent border shows).</summary>
    private static Control ApplyPopupChrome(Control content)
    {
        // Falls back to a radius of 10 when no chrome border is found; when both named borders
        // exist, the later one's radius wins.
        var corners = new CornerRadius(10);
        foreach (var border in EnumerateChromeBorders(content))
        {
            corners = border.CornerRadius;
            border.BorderThickness = new Thickness(0);
        }

        return new Border
        {
            BorderBrush = DodaluBrand.AccentYellowBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = corners,
            Background = Brushes.Transparent,
            ClipToBounds = false,
            Child = content
        };
    }

    /// <summary>
    /// A Border root is the only candidate; otherwise up to two named Borders are looked up by
    /// FindControl.
    /// </summary>
    private static IEnumerable<Border> EnumerateChromeBorders(Control content)
    {
        if (content is Border rootBorder)
        {
            yield return rootBorder;
            yield break;
        }

        if (content.FindControl<Border>("DialogRoot") is { } dialogRoot)
            yield return dialogRoot;

        if (content.FindControl<Border>("RootBorder") is { } rootChrome)
            yield return rootChrome;
    }

    private static void Register(Popup popup, Window owner, bool sticky, Action? onClosed, SoftModalRuntime runtime)
    {
        // OpenedAtTick is captured here, just before Open, so the 50 ms guard in
        // DismissSoftModalsOutside measures from this moment.
        var managed = new ManagedPopup
        {
            Popup = popup,
            Content = runtime.Content,
            Owner = owner,
            IsSticky = sticky,
            OnClosed = onClosed,
            OpenedAtTick = Environment.TickCount64,
            Runtime = runtime
        };

        // Order matters: the entry leaves the stack first so overlay refresh and watch cleanup see
        // only the remaining popups. The logical parent set below is cleared, focus is restored,
        // and the caller's callback runs last.
        popup.Closed += (_, _) =>
        {
            Unregister(managed);
            if (popup.GetLogicalParent() is not null)
                ((ISetLogicalParent)popup).SetParent(null);
            RestoreLauncherFocus(managed);
            managed.OnClosed?.Invoke();
        };

        // Pushed before Open, so the new popup is already topmost for any input raised while it
        // opens.
        lock (Gate)
            Stack.Add(managed);

        ((ISetLogicalParent)popup).SetParent(owner);
        popup.Open();

        // The first refresh wires what is already attached; the posted one at Loaded priority runs
        // after the content is in the visual tree, so its ancestors can be wired and focus can
        // move into it.
        EnsureWindowWatch(owner);
        RefreshOverlayWatches(owner);

        Dispatcher.UIThread.Post(
            () =>
            {
                RefreshOverlayWatches(owner);
                KeyboardFocusNavigation.TryFocusInto(runtime.Content);
            },
            DispatcherPriority.Loaded);
    }

    private static void Unregister(ManagedPopup managed)
    {
        // Removal is by reference, so two entries with equal data are never confused.
        lock (Gate)
            Stack.RemoveAll(entry => ReferenceEquals(entry, managed));

        RefreshOverlayWatches(managed.Owner);
        // The watch is dropped only when this was the window's last entry.
        CleanupWindowWatchIfIdle(managed.Owner);
    }

    /// <summary>Pin or unpin a soft-modal. Pinned <see cref="BusyDialog"/> stays until the host closes it.</summary>
    internal static void SetSticky(Popup popup, bool sticky)
    {
        ArgumentNullException.ThrowIfNull(popup);
        // A popup that is not registered, for example one already closed, is ignored.
        lock (Gate)
        {
            var entry = Stack.FirstOrDefault(item => ReferenceEquals(item.Popup, popup));
            if (entry != null)
                entry.IsSticky = sticky;
        }
    }

    private static void EnsureWindowWatch(Window owner)
    {
        lock (Gate)
        {
            // Only one watch per window; later popups on the same window reuse it.
            if (WindowWatches.ContainsKey(owner))
                return;

            var watch = new WindowWatch(owner);
            WindowWatches[owner] = watch;
            // Tunnel routing with handledEventsToo lets the watch see presses and keys before
            // children handle them, even when they mark the event handled.
            owner.AddHandler(InputElement.PointerPressedEvent, watch.OnPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            owner.AddHandler(InputElement.KeyDownEvent, watch.OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
            owner.Resized += watch.OnResized;
        }
    }

    private static void CleanupWindowWatchIfIdle(Window owner)
    {
        lock (Gate)
        {
            // Any remaining entry for this window, open or not, keeps the watch alive.
            var anyForWindow = Stack.Any(entry => ReferenceEquals(entry.Owner, owner));
            if (anyForWindow)
                return;

            if (!WindowWatches.Remove(owner, out var watch))
                return;

            owner.RemoveHandler(InputElement.PointerPressedEvent, watch.OnPointerPressed);
            owner.RemoveHandler(InputElement.KeyDownEvent, watch.OnKeyDown);
            owner.Resized -= watch.OnResized;
            // Overlay handlers on popup ancestors are removed along with the window handlers.
            watch.DetachOverlayTargets();
        }
    }

    private static void RepositionOpenPopups(Window owner)
    {
        List<ManagedPopup> entries;
        // Snapshot of this window's open popups, taken so repositioning happens outside the lock.
        lock (Gate)
            entries = Stack.Where(entry => ReferenceEquals(entry.Owner, owner) && entry.Popup.IsOpen).ToList();

        foreach (var entry in entries)
        {
            // Each entry is repositioned separately, so a failure on one popup does not stop the
            // rest.
            try
            {
                RepositionManagedPopup(entry);
            }
            catch
            {
                // Ignore placement updates for disposed visuals.
            }
        }
    }

    private static void RepositionManagedPopup(ManagedPopup managed)
    {
        var runtime = managed.Runtime;
        var popup = managed.Popup;
        if (!popup.IsOpen || runtime.Popup is null) return;

        // Without a usable launcher, the popup is re-laid out as a centered overlay.
        if (runtime.IsCentered || runtime.Launcher is null || !runtime.Launcher.IsAttachedToVisualTree())
        {
            RepositionCenteredPopup(managed.Owner, runtime);
            return;
        }

        var plan = MeasureAndPlace(managed.Owner, runtime.Launcher, runtime.Content, runtime.MinWidth, runtime.MinHeight);
        runtime.Plan = plan;
        ApplyPlanToHost(runtime);

        // Moving the offset away and back forces the popup to run placement again, so the callback
        // picks up the new Plan. Setting the same value again would not register as a change.
        popup.HorizontalOffset = 0.001;
        popup.HorizontalOffset = 0;
        popup.InvalidateArrange();
    }

    /// <summary>
    /// Repeats ShowCentered's budget, measurement and clamp for the current window size and zoom,
    /// then writes the new offsets into the open popup.
    /// </summary>
    private static void RepositionCenteredPopup(Window owner, SoftModalRuntime runtime)
    {
        var windowW = ResolveWindowWidth(owner, runtime.MinWidth);
        var windowH = ResolveWindowHeight(owner, runtime.MinHeight);
        var zoom = UiZoomLevels.Normalize(UiZoomLevels.Active);
        var (maxW, maxH) = LogicalPopupBudget(windowW, windowH, runtime.MinWidth, runtime.MinHeight, zoom);
        var plan = MeasurePopupSize(runtime.Content, maxW, maxH, runtime.MinWidth, runtime.MinHeight, openRight: true, openDown: true, zoom);
        runtime.Plan = plan;
        ApplyPlanToHost(runtime);

        var popupW = plan.Width * plan.Zoom;
        var popupH = plan.Height * plan.Zoom;
        var x = Math.Max(EdgeMargin, (windowW - popupW) / 2);
        var y = Math.Max(EdgeMargin, (windowH - popupH) / 2);
        x = Math.Clamp(x, EdgeMargin, Math.Max(EdgeMargin, windowW - EdgeMargin - popupW));
        y = Math.Clamp(y, EdgeMargin, Math.Max(EdgeMargin, windowH - EdgeMargin - popupH));

        runtime.CenterX = x;
        runtime.CenterY = y;
        if (runtime.Popup is not null)
        {
            runtime.Popup.HorizontalOffset = x;
            runtime.Popup.VerticalOffset = y;
        }
    }

    /// <summary>
    /// Brings an existing host in line with a new plan. The width is fixed and the height cleared;
    /// in scroll mode the content is wrapped in a ScrollViewer inside the chrome border, or the
    /// existing one is resized. Otherwise any ScrollViewer is removed and the content goes back
    /// into the border.
    /// </summary>
    private static void ApplyPlanToHost(SoftModalRuntime runtime)
    {
        var plan = runtime.Plan;
        var content = runtime.Content;
        var host = runtime.Host;

        content.Width = plan.Width;
        content.MaxWidth = plan.Width;
        content.ClearValue(Layoutable.HeightProperty);

        // The border is either the host itself or the child of the zoom LayoutTransformControl,
        // matching what BuildSizedPopupHost builds.
        var border = ResolveChromeBorder(host);
        if (plan.NeedsScroll)
        {
            content.ClearValue(Layoutable.MinHeightProperty);
            content.ClearValue(Layoutable.MaxHeightProperty);

            if (border?.Child is ScrollViewer existingScroller)
            {
                existingScroller.Width = plan.Width;
                existingScroller.MaxWidth = plan.Width;
                existingScroller.Height = plan.MaxHeight;
                existingScroller.MaxHeight = plan.MaxHeight;
            }
            else if (border != null)
            {
                // The content is detached from the border before it becomes the ScrollViewer's
                // content, since a control can have only one parent.
                border.Child = null;
                var scroller = new ScrollViewer
                {
                    Width = plan.Width,
                    MaxWidth = plan.Width,
                    Height = plan.MaxHeight,
                    MaxHeight = plan.MaxHeight,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    BringIntoViewOnFocusChange = true,
                    Content = content
                };
                border.Child = scroller;
            }
        }
        else
        {
            content.MaxHeight = plan.MaxHeight;
            if (border?.Child is ScrollViewer scroller)
            {
                // The scroller lets go of the content first for the same single-parent reason.
                scroller.Content = null;
                border.Child = content;
                content.Width = plan.Width;
                content.MaxWidth = plan.Width;
            }
        }

        // A host built at zoom 1 has no LayoutTransformControl, so this step only rescales hosts
        // that already have one.
        if (host is LayoutTransformControl layoutTransformControl &&
            layoutTransformControl.LayoutTransform is ScaleTransform scaleTransform)
        {
            scaleTransform.ScaleX = plan.Zoom;
            scaleTransform.ScaleY = plan.Zoom;
        }

        border?.InvalidateMeasure();
        host.InvalidateMeasure();
    }

    /// <summary>
    /// Rebuilds this window's overlay handlers from scratch. It hooks each open popup's content and
    /// every visual ancestor up to, but not including, the Window, so presses and Escape that start
    /// inside popups also reach the dismiss logic.
    /// </summary>
    private static void RefreshOverlayWatches(Window owner)
    {
        WindowWatch? watch;
        List<ManagedPopup> entries;
        lock (Gate)
        {
            if (!WindowWatches.TryGetValue(owner, out watch))
                return;
            entries = Stack.Where(entry => ReferenceEquals(entry.Owner, owner) && entry.Popup.IsOpen).ToList();
        }

        // All overlay handlers are detached first, so ancestors of closed popups do not keep
        // handlers.
        watch.DetachOverlayTargets();
        foreach (var entry in entries)
        {
            watch.AttachOverlayTarget(entry.Content);
            WireComboBoxDropdownGuards(entry.Content);
            for (Visual? node = entry.Content.GetVisualParent(); node != null; node = node.GetVisualParent())
            {
                if (node is Window)
                    break;
                if (node is InputElement inputElement)
                    watch.AttachOverlayTarget(inputElement);
            }
        }
    }

    /// <summary>
    /// Unsubscribing before subscribing keeps one handler per ComboBox, although refresh runs on
    /// every open, close and re-anchor.
    /// </summary>
    private static void WireComboBoxDropdownGuards(Visual root)
    {
        foreach (var combo in EnumerateVisualDescendants(root).OfType<ComboBox>())
        {
            combo.DropDownClosed -= OnHostedComboBoxDropDownClosed;
            combo.DropDownClosed += OnHostedComboBoxDropDownClosed;
        }
    }

    /// <summary>
    /// TickCount64 counts milliseconds, so outside-press dismissal is suppressed for 300 ms after a
    /// hosted dropdown closes.
    /// </summary>
    private static void OnHostedComboBoxDropDownClosed(object? sender, EventArgs e) =>
        _suppressOutsideDismissUntilTick = Environment.TickCount64 + 300;

    /// <summary>
    /// Walks popups from the top down. The walk stops at the first popup containing the press, at a
    /// press on a Button launcher (whose own click handles the toggle), at a sticky popup, or at
    /// one opened under 50 ms ago. Otherwise it closes the popup and continues. Example: with [A,
    /// B] and a press outside both, B closes, then A is checked.
    /// </summary>
    private static void DismissSoftModalsOutside(Visual? source)
    {
        if (source == null || _dismissing)
            return;

        List<ManagedPopup> openEntries;
        lock (Gate)
            openEntries = Stack.Where(entry => entry.Popup.IsOpen).ToList();

        if (openEntries.Count == 0)
            return;

        // The walk is skipped within the suppression window, for a press on a dropdown item, or
        // while any hosted dropdown is still open.
        if (Environment.TickCount64 < _suppressOutsideDismissUntilTick ||
            IsPressOnHostedComboBoxDropdown(source, openEntries) ||
            AnyHostedComboBoxDropdownOpen(openEntries))
            return;

        _dismissing = true;
        try
        {
            // openEntries is a snapshot, so popups closed during the walk are rechecked with
            // IsOpen.
            for (var i = openEntries.Count - 1; i >= 0; i--)
            {
                var entry = openEntries[i];
                if (!entry.Popup.IsOpen)
                    continue;

                if (IsPressOnManagedPopup(entry, source))
                    return;

                if (IsPressOnPlacementTarget(entry.Popup, source) &&
                    IsClickToggleLauncher(entry.Runtime.Launcher ?? entry.Popup.PlacementTarget))
                {
                    return;
                }

                if (entry.IsSticky)
                    return;

                // Stops the press that opened a popup from closing it again at once.
                if (Environment.TickCount64 - entry.OpenedAtTick < 50)
                    return;

                entry.Popup.Close();
            }
        }
        finally
        {
            _dismissing = false;
        }
    }

    /// <summary>
    /// Scans every visual under every open popup's content, so its cost grows with the size of the
    /// popups.
    /// </summary>
    private static bool AnyHostedComboBoxDropdownOpen(IReadOnlyList<ManagedPopup> openSoftModals)
    {
        foreach (var entry in openSoftModals)
        {
            foreach (var combo in EnumerateVisualDescendants(entry.Content).OfType<ComboBox>())
            {
                if (combo.IsDropDownOpen)
                    return true;
            }
        }

        return false;
    }

    /// <summary>Hosted <c>ComboBox</c> <c>Popup</c> roots mount in overlay trees (not under the owner <see cref="ManagedPopup"/>).</summary>
    private static bool IsPressOnHostedComboBoxDropdown(Visual source, IReadOnlyList<ManagedPopup> openSoftModals)
    {
        // Finds the ListBoxItem at or above the pressed visual, since the press usually lands on a
        // child such as text.
        if (source is not ListBoxItem item)
        {
            if (FindControlAncestor(source) is not { } ancestor)
                return false;
            item = ancestor.FindAncestorOfType<ListBoxItem>(includeSelf: false)!;
            if (item == null)
                return false;
        }

        // An item inside a popup's own content is a list in the card, not a dropdown item, so it
        // does not count.
        foreach (var entry in openSoftModals)
        {
            if (IsVisualUnder(entry.Content, item))
                return false;
        }

        // A dropdown press also opens the 300 ms window, so the press that closes the dropdown
        // cannot close the card beneath.
        _suppressOutsideDismissUntilTick = Environment.TickCount64 + 300;
        return true;
    }

    /// <summary>
    /// Depth-first and recursive, with the root first.
    /// </summary>
    private static IEnumerable<Visual> EnumerateVisualDescendants(Visual root)
    {
        yield return root;
        foreach (var child in root.GetVisualChildren())
            foreach (var descendant in EnumerateVisualDescendants(child))
                yield return descendant;
    }

    /// <summary>Escape handling: dismiss only the top soft popup. Returns false when no soft popup is open.</summary>
    internal static bool TryDismissTopSoftModal()
    {
        // An Escape raised while popups are being closed is ignored.
        if (_dismissing)
            return false;

        List<ManagedPopup> openEntries;
        lock (Gate)
            openEntries = Stack.Where(entry => entry.Popup.IsOpen).ToList();

        // While a hosted dropdown is open, Escape is left to the dropdown and no popup closes.
        if (openEntries.Count == 0 || AnyHostedComboBoxDropdownOpen(openEntries))
            return false;

        // The top popup closes even when sticky.
        var top = openEntries[^1];
        _dismissing = true;
        try
        {
            top.Popup.Close();
            return true;
        }
        finally
        {
            _dismissing = false;
        }
    }

    /// <summary>
    /// The same KeyEventArgs tunnels through the window and through every overlay ancestor, each
    /// carrying this handler. Remembering the event that already closed a popup keeps one keypress
    /// from closing several.
    /// </summary>
    private static void HandleEscapeKey(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || ReferenceEquals(_escapeDismissEvent, e))
            return;

        if (!TryDismissTopSoftModal())
            return;

        _escapeDismissEvent = e;
        e.Handled = true;
    }

    internal static bool IsInsideOpenSoftModal(Visual source) => FindContainingContent(source) != null;

    /// <summary>Returns the topmost open soft-modal content that contains <paramref name="source"/>.</summary>
    internal static Control? FindContainingContent(Visual? source)
    {
        // Checked from the top down, so with nested popups the innermost one that contains the
        // source is returned.
        if (source == null) return null;
        List<ManagedPopup> openEntries;
        lock (Gate)
            openEntries = Stack.Where(entry => entry.Popup.IsOpen).ToList();

        for (var i = openEntries.Count - 1; i >= 0; i--)
        {
            if (IsVisualUnder(openEntries[i].Content, source))
                return openEntries[i].Content;
        }

        return null;
    }

    private static void RestoreLauncherFocus(ManagedPopup managed)
    {
        var launcher = managed.Runtime.Launcher;
        // Focus goes back only to a launcher that is still attached, visible and enabled.
        if (launcher == null || !launcher.IsAttachedToVisualTree() || !launcher.IsEffectivelyVisible || !launcher.IsEnabled)
            return;

        var focused = managed.Owner.FocusManager?.GetFocusedElement() as Visual;
        var focusIsInsideClosedPopup = focused != null && IsVisualUnder(managed.Content, focused);
        // Focus is restored only when it was inside the closed popup, was lost, or fell back to
        // the window; focus the user moved elsewhere is left alone.
        var focusFellBackToWindow = focused == null || ReferenceEquals(focused, managed.Owner);
        if (!focusIsInsideClosedPopup && !focusFellBackToWindow)
            return;

        launcher.Focus();
    }

    private static bool IsPressOnSoftModal(Visual softModalContent, Visual? source)
    {
        return source != null && IsVisualUnder(softModalContent, source);
    }

    private static bool IsPressOnManagedPopup(ManagedPopup entry, Visual? source)
    {
        // A press counts as inside when it lands under the content, the sized host (chrome,
        // scroller or transform) or the popup's child.
        if (source == null) return false;
        if (IsVisualUnder(entry.Content, source) || IsVisualUnder(entry.Runtime.Host, source))
            return true;
        var popupChild = entry.Popup.Child;
        return popupChild != null && IsVisualUnder(popupChild, source);
    }

    private static bool IsPressOnPlacementTarget(Popup popup, Visual? source)
    {
        var target = popup.PlacementTarget;
        return target != null && source != null && IsVisualUnder(target, source);
    }

    private static bool IsClickToggleLauncher(Control? launcher) =>
        launcher is Button;

    /// <summary>
    /// Returns the nearest Control at or above the node, including the node itself.
    /// </summary>
    private static Control? FindControlAncestor(Visual? node)
    {
        for (var current = node; current != null; current = current.GetVisualParent())
        {
            if (current is Control control)
                return control;
        }

        return null;
    }

    /// <summary>
    /// Walks up the visual parents; a node counts as under itself.
    /// </summary>
    private static bool IsVisualUnder(Visual ancestor, Visual node)
    {
        for (Visual? current = node; current != null; current = current.GetVisualParent())
        {
            if (ReferenceEquals(current, ancestor))
                return true;
        }

        return false;
    }

    private static SoftModalPlacementPlan MeasureAndPlace(
        Window owner,
        Control launcher,
        Control content,
        double minWidth,
        double minHeight)
    {
        var windowW = ResolveWindowWidth(owner, minWidth);
        var windowH = ResolveWindowHeight(owner, minHeight);
        var zoom = UiZoomLevels.Normalize(UiZoomLevels.Active);
        var (maxW, maxH) = LogicalPopupBudget(windowW, windowH, minWidth, minHeight, zoom);

        // An unresolved launcher is treated as a 1x1 point at the window center, so the side
        // choice still has input.
        var launcherBounds = ResolveLauncherBoundsInOwner(owner, launcher)
                             ?? new Rect(windowW / 2, windowH / 2, 1, 1);
        // Sides are decided in window units, so the minimums are multiplied by zoom, while the
        // size budget is divided by it.
        var sides = DecidePlacementSides(windowW, windowH, launcherBounds, minWidth * zoom, minHeight * zoom);
        return MeasurePopupSize(content, maxW, maxH, minWidth, minHeight, sides.OpenRight, sides.OpenDown, zoom);
    }

    internal static (double Width, double Height) LogicalPopupBudget(
        double windowW,
        double windowH,
        double minWidth,
        double minHeight,
        double zoom)
    {
        zoom = UiZoomLevels.Normalize(zoom);
        // Example: if zoom is 1.25 after normalizing, a 1000x700 window gives (1000 - 100) / 1.25
        // = 720 by (700 - 100) / 1.25 = 480. Each value is floored at its minimum, so width never
        // drops below minWidth.
        var maxWidth = Math.Max(minWidth, (windowW - EdgeMargin * 2) / zoom);
        var maxHeight = Math.Max(minHeight, (windowH - EdgeMargin * 2) / zoom);
        return (maxWidth, maxHeight);
    }

    private static SoftModalPlacementPlan MeasurePopupSize(
        Control content,
        double maxWidth,
        double maxHeight,
        double minWidth,
        double minHeight,
        bool openRight,
        bool openDown,
        double zoom)
    {
        // MaxWidth is not cleared, so a content MaxWidth, or the width fixed by an earlier plan,
        // still caps this measurement.
        content.ClearValue(Layoutable.WidthProperty);
        content.ClearValue(Layoutable.HeightProperty);
        content.ClearValue(Layoutable.MaxHeightProperty);

        var measureWidth = content.MaxWidth > 0 && !double.IsInfinity(content.MaxWidth)
            ? Math.Min(content.MaxWidth, maxWidth)
            : double.PositiveInfinity;

        // The first pass finds the natural width; the second pass at the fixed width finds the
        // height that wrapping produces.
        content.Measure(new Size(measureWidth, double.PositiveInfinity));
        var desiredWidth = Math.Ceiling(content.DesiredSize.Width);
        // The budget is never below minWidth, so the clamp range is always valid.
        var fittedWidth = Math.Clamp(desiredWidth, minWidth, maxWidth);

        content.Width = fittedWidth;
        content.MaxWidth = fittedWidth;
        content.Measure(new Size(fittedWidth, double.PositiveInfinity));
        var desiredHeight = Math.Max(minHeight, Math.Ceiling(content.DesiredSize.Height));

        // Example: with a 480 budget, a desired height of 312.4 rounds to 313 and fits; 620 needs
        // scrolling and the height becomes 480. The 0.5 slack absorbs rounding.
        var needsScroll = desiredHeight > maxHeight + 0.5;
        var finalHeight = needsScroll ? maxHeight : desiredHeight;
        return new SoftModalPlacementPlan(openRight, openDown, fittedWidth, finalHeight, maxHeight, needsScroll, UiZoomLevels.Normalize(zoom));
    }

    /// <summary>
    /// The host is layered: content, then an optional ScrollViewer, then the accent Border, then a
    /// LayoutTransformControl when zoom differs from 1 by 0.001 or more. ResolveChromeBorder
    /// expects this shape.
    /// </summary>
    private static Control BuildSizedPopupHost(Control content, SoftModalPlacementPlan plan)
    {
        content.Width = plan.Width;
        content.MaxWidth = plan.Width;
        content.ClearValue(Layoutable.HeightProperty);

        Control host = content;
        if (plan.NeedsScroll)
        {
            // In scroll mode the content height is unbounded so it lays out at full height inside
            // the scroller.
            content.MaxHeight = double.PositiveInfinity;
            var scroller = new ScrollViewer
            {
                Width = plan.Width,
                MaxWidth = plan.Width,
                Height = plan.MaxHeight,
                MaxHeight = plan.MaxHeight,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                BringIntoViewOnFocusChange = true,
                Content = content
            };
            host = scroller;
        }
        else
        {
            content.MaxHeight = plan.MaxHeight;
        }

        var chromedHost = ApplyPopupChrome(host);
        if (Math.Abs(plan.Zoom - 1) < 0.001)
            return chromedHost;

        return new LayoutTransformControl
        {
            LayoutTransform = new ScaleTransform(plan.Zoom, plan.Zoom),
            Child = chromedHost
        };
    }

    private static Border? ResolveChromeBorder(Control host)
    {
        return host as Border
               ?? (host as LayoutTransformControl)?.Child as Border;
    }

    /// <summary>
    /// Keeps the height right as the content changes after opening. A first pass runs at Loaded
    /// priority; after that, each LayoutUpdated queues at most one Background pass. The pass pins a
    /// height that fits or switches to a scroller at the plan's maximum.
    /// </summary>
    private static void ScheduleSizeCorrection(SoftModalRuntime runtime)
    {
        var queued = false;
        double lastNeeded = 0;

        void ApplyCorrection()
        {
            queued = false;
            if (runtime.Popup is not { IsOpen: true })
                return;

            var plan = runtime.Plan;
            var host = runtime.Host;
            var content = runtime.Content;
            var border = ResolveChromeBorder(host);

            // Earlier pinned limits are cleared before measuring so they do not cap the new
            // desired height.
            content.ClearValue(Layoutable.MinHeightProperty);
            content.ClearValue(Layoutable.MaxHeightProperty);
            content.Measure(new Size(plan.Width, double.PositiveInfinity));

            // The height never drops below the planned height or the minimum. Example: plan 300,
            // content now 350, so 350 is used.
            var desiredHeight = Math.Max(
                Math.Max(plan.Height, runtime.MinHeight),
                Math.Ceiling(content.DesiredSize.Height));

            // A change under half a unit is ignored. This also ends the cycle where this pass's
            // own changes raise LayoutUpdated again.
            if (Math.Abs(desiredHeight - lastNeeded) < 0.5)
                return;

            lastNeeded = desiredHeight;

            // Example: with MaxHeight 480, a height of 350 is pinned as both MinHeight and
            // MaxHeight, while 520 takes the scroll branch below.
            if (desiredHeight <= plan.MaxHeight + 0.5)
            {
                content.MaxHeight = desiredHeight;
                content.MinHeight = desiredHeight;
                content.ClearValue(Layoutable.HeightProperty);

                if (border?.Child is ScrollViewer scroller)
                {
                    scroller.Content = null;
                    border.Child = content;
                    content.Width = plan.Width;
                    content.MaxWidth = plan.Width;
                }

                border?.InvalidateMeasure();
                host.InvalidateMeasure();
                return;
            }

            content.ClearValue(Layoutable.MinHeightProperty);

            if (border?.Child is ScrollViewer existingScroller)
            {
                existingScroller.Height = plan.MaxHeight;
                existingScroller.MaxHeight = plan.MaxHeight;
            }
            else if (border != null)
            {
                content.ClearValue(Layoutable.MaxHeightProperty);
                border.Child = null;
                var scroller = new ScrollViewer
                {
                    Width = plan.Width,
                    MaxWidth = plan.Width,
                    Height = plan.MaxHeight,
                    MaxHeight = plan.MaxHeight,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    BringIntoViewOnFocusChange = true,
                    Content = content
                };
                border.Child = scroller;
            }
        }

        void QueueCorrection()
        {
            // The queued flag collapses many layout passes into a single posted correction.
            if (queued)
                return;
            queued = true;
            Dispatcher.UIThread.Post(ApplyCorrection, DispatcherPriority.Background);
        }

        Dispatcher.UIThread.Post(ApplyCorrection, DispatcherPriority.Loaded);

        EventHandler? onLayout = null;
        onLayout = (_, _) =>
        {
            // Once the popup is closed, the handler removes itself; the Closed subscription below
            // also removes it.
            if (runtime.Popup is not { IsOpen: true })
            {
                runtime.Content.LayoutUpdated -= onLayout;
                return;
            }

            QueueCorrection();
        };
        runtime.Content.LayoutUpdated += onLayout;

        if (runtime.Popup is { } popup)
            popup.Closed += (_, _) => runtime.Content.LayoutUpdated -= onLayout;
    }

    /// <summary>
    /// The popup opens toward the launcher's far side of the window, and an exact center goes to
    /// the side with more space. A side too small for the minimum flips when the other side is
    /// larger; vertically, it also flips when the other side has over 32 more. Example: 1200x800
    /// window, launcher (900,100,100,40): left is chosen (950 vs 250) and down is chosen (602 vs
    /// 42).
    /// </summary>
    internal static SoftModalPlacementSides DecidePlacementSides(
        double windowW,
        double windowH,
        Rect launcher,
        double minWidth,
        double minHeight)
    {
        // Horizontal space is measured from the launcher's far edge, because the popup aligns with
        // one launcher edge and grows away from it.
        var spaceRight = Math.Max(0, windowW - EdgeMargin - launcher.Left);
        var spaceLeft = Math.Max(0, launcher.Right - EdgeMargin);
        var spaceBelow = Math.Max(0, windowH - EdgeMargin - launcher.Bottom - LauncherGap);
        var spaceAbove = Math.Max(0, launcher.Top - EdgeMargin - LauncherGap);

        var launcherCenterX = launcher.X + (launcher.Width / 2);
        var launcherCenterY = launcher.Y + (launcher.Height / 2);
        var preferRight = launcherCenterX < windowW / 2 ||
                          (Math.Abs(launcherCenterX - windowW / 2) < 0.5 && spaceRight >= spaceLeft);
        var preferDown = launcherCenterY < windowH / 2 ||
                         (Math.Abs(launcherCenterY - windowH / 2) < 0.5 && spaceBelow >= spaceAbove);

        if (preferRight && spaceRight < minWidth && spaceLeft > spaceRight)
            preferRight = false;
        else if (!preferRight && spaceLeft < minWidth && spaceRight > spaceLeft)
            preferRight = true;

        const double VerticalPreferenceMargin = 32;
        if (preferDown && spaceBelow < minHeight && spaceAbove > spaceBelow)
            preferDown = false;
        else if (!preferDown && spaceAbove < minHeight && spaceBelow > spaceAbove)
            preferDown = true;
        else if (spaceAbove > spaceBelow + VerticalPreferenceMargin && preferDown)
            preferDown = false;
        else if (spaceBelow > spaceAbove + VerticalPreferenceMargin && !preferDown)
            preferDown = true;

        // The space on the chosen side, or the larger side when that is too small; MeasureAndPlace
        // reads only the two side flags.
        var vertical = preferDown ? spaceBelow : spaceAbove;
        if (vertical < minHeight)
            vertical = Math.Max(spaceBelow, spaceAbove);

        return new SoftModalPlacementSides(preferRight, preferDown, vertical);
    }

    private static void ApplyLauncherPlacement(CustomPopupPlacement placement, SoftModalPlacementPlan plan)
    {
        // Opening down-right puts the popup's top-left at the launcher's bottom-left, LauncherGap
        // lower. Leftward placements anchor the launcher's right edge so the right edges line up,
        // and upward ones use the top edge with a negative gap.
        if (plan.OpenDown)
        {
            placement.Anchor = plan.OpenRight ? PopupAnchor.BottomLeft : PopupAnchor.BottomRight;
            placement.Gravity = plan.OpenRight ? PopupGravity.BottomRight : PopupGravity.BottomLeft;
            placement.Offset = new Point(0, LauncherGap);
        }
        else
        {
            placement.Anchor = plan.OpenRight ? PopupAnchor.TopLeft : PopupAnchor.TopRight;
            placement.Gravity = plan.OpenRight ? PopupGravity.TopRight : PopupGravity.TopLeft;
            placement.Offset = new Point(0, -LauncherGap);
        }

        // The positioner may still slide or flip the popup if the chosen side does not fit.
        placement.ConstraintAdjustment = PopupPositionerConstraintAdjustment.SlideX | PopupPositionerConstraintAdjustment.SlideY |
                                         PopupPositionerConstraintAdjustment.FlipX | PopupPositionerConstraintAdjustment.FlipY;
    }

    private static double ResolveWindowWidth(Window owner, double minWidth)
    {
        var clientWidth = owner.ClientSize.Width;
        var boundsWidth = owner.Bounds.Width;
        // ClientSize is used when it exceeds 1; otherwise Bounds. Example: minWidth 240 floors the
        // result at 340.
        var windowW = clientWidth > 1 ? clientWidth : boundsWidth;
        return Math.Max(minWidth + EdgeMargin * 2, windowW);
    }

    private static double ResolveWindowHeight(Window owner, double minHeight)
    {
        var clientHeight = owner.ClientSize.Height;
        var boundsHeight = owner.Bounds.Height;
        var windowH = clientHeight > 1 ? clientHeight : boundsHeight;
        return Math.Max(minHeight + EdgeMargin * 2, windowH);
    }

    /// <summary>Launcher DIP bounds in owner client space; screen transform first so Kanban ribbon launchers keep real coords.</summary>
    private static Rect? ResolveLauncherBoundsInOwner(Window owner, Control launcher)
    {
        try
        {
            // PointToScreen returns physical pixels, so differences from the owner's origin are
            // divided by RenderScaling to get DIPs; a non-positive scaling counts as 1.
            var zoom = owner.RenderScaling <= 0 ? 1 : owner.RenderScaling;
            var ownerOrigin = owner.PointToScreen(new Point(0, 0));
            // Before the first arrange, Bounds can be empty, so DesiredSize stands in; both are
            // floored at 1.
            var width = launcher.Bounds.Width > 0 ? launcher.Bounds.Width : launcher.DesiredSize.Width;
            var height = launcher.Bounds.Height > 0 ? launcher.Bounds.Height : launcher.DesiredSize.Height;
            width = Math.Max(width, 1);
            height = Math.Max(height, 1);

            var topLeft = launcher.PointToScreen(new Point(0, 0));
            var bottomRight = launcher.PointToScreen(new Point(width, height));
            // Min and max of both corners keep the rectangle ordered even when a transform flips
            // the axes.
            var left = (Math.Min(topLeft.X, bottomRight.X) - ownerOrigin.X) / zoom;
            var top = (Math.Min(topLeft.Y, bottomRight.Y) - ownerOrigin.Y) / zoom;
            var right = (Math.Max(topLeft.X, bottomRight.X) - ownerOrigin.X) / zoom;
            var bottom = (Math.Max(topLeft.Y, bottomRight.Y) - ownerOrigin.Y) / zoom;
            if (right > left && bottom > top)
                return new Rect(left, top, right - left, bottom - top);
        }
        catch
        {
            // Fall back to visual-tree translation.
        }

        // Used when the screen path throws or yields an empty rectangle; null from here makes the
        // caller use the window center.
        var translatedTopLeft = launcher.TranslatePoint(new Point(0, 0), owner);
        var translatedBottomRight = launcher.TranslatePoint(
            new Point(Math.Max(launcher.Bounds.Width, 1), Math.Max(launcher.Bounds.Height, 1)),
            owner);
        if (translatedTopLeft.HasValue && translatedBottomRight.HasValue)
        {
            var left = Math.Min(translatedTopLeft.Value.X, translatedBottomRight.Value.X);
            var top = Math.Min(translatedTopLeft.Value.Y, translatedBottomRight.Value.Y);
            var right = Math.Max(translatedTopLeft.Value.X, translatedBottomRight.Value.X);
            var bottom = Math.Max(translatedTopLeft.Value.Y, translatedBottomRight.Value.Y);
            if (right > left && bottom > top)
                return new Rect(left, top, right - left, bottom - top);
        }

        return null;
    }

    /// <summary>
    /// Stack entry tying a popup to its owner window, content, stickiness, open time, close
    /// callback and shared runtime.
    /// </summary>
    private sealed class ManagedPopup
    {
        public required Popup Popup { get; init; }
        public required Control Content { get; init; }
        public required Window Owner { get; init; }
        public required bool IsSticky { get; set; }
        public Action? OnClosed { get; init; }
        public long OpenedAtTick { get; init; } = Environment.TickCount64;
        public required SoftModalRuntime Runtime { get; init; }
    }

    /// <summary>
    /// Mutable layout state shared by the placement callback, repositioning and height correction
    /// for one popup.
    /// </summary>
    private sealed class SoftModalRuntime
    {
        public SoftModalPlacementPlan Plan { get; set; }
        public required Control Host { get; init; }
        public required Control Content { get; init; }
        public Popup? Popup { get; set; }
        public Control? Launcher { get; set; }
        public required double MinWidth { get; init; }
        public required double MinHeight { get; init; }
        public required bool IsCentered { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    /// <summary>
    /// Per-window input hooks. The list stores the exact delegates attached to each overlay target,
    /// because RemoveHandler needs the same delegate instances.
    /// </summary>
    private sealed class WindowWatch
    {
        private readonly Window _owner;
        private readonly List<(InputElement Target, EventHandler<PointerPressedEventArgs> PointerPressed, EventHandler<KeyEventArgs> KeyDown)> _overlayTargets;
        private bool _repositionQueued;

        public WindowWatch(Window owner)
        {
            _owner = owner;
            _overlayTargets = new List<(InputElement Target, EventHandler<PointerPressedEventArgs> PointerPressed, EventHandler<KeyEventArgs> KeyDown)>();
        }

        public void OnPointerPressed(object? sender, PointerPressedEventArgs e) =>
            DismissSoftModalsOutside(e.Source as Visual);

        public void OnKeyDown(object? sender, KeyEventArgs e) => HandleEscapeKey(sender, e);

        /// <summary>
        /// A burst of resize events is coalesced into one reposition at Background priority.
        /// </summary>
        public void OnResized(object? sender, WindowResizedEventArgs e)
        {
            if (_repositionQueued)
                return;

            _repositionQueued = true;
            Dispatcher.UIThread.Post(
                () =>
                {
                    _repositionQueued = false;
                    RepositionOpenPopups(_owner);
                },
                DispatcherPriority.Background);
        }

        public void AttachOverlayTarget(InputElement target)
        {
            // The owner already has handlers from EnsureWindowWatch, and ancestors shared by
            // several popups would otherwise get duplicate handlers.
            if (target == null || ReferenceEquals(target, _owner))
                return;
            if (_overlayTargets.Any(item => ReferenceEquals(item.Target, target)))
                return;

            // New local functions are created per target; the tuple keeps them for
            // DetachOverlayTargets.
            void PointerPressed(object? sender, PointerPressedEventArgs e) =>
                DismissSoftModalsOutside(e.Source as Visual);

            void KeyDown(object? sender, KeyEventArgs e) => HandleEscapeKey(sender, e);

            target.AddHandler(InputElement.PointerPressedEvent, PointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            target.AddHandler(InputElement.KeyDownEvent, KeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
            _overlayTargets.Add((target, PointerPressed, KeyDown));
        }

        public void DetachOverlayTargets()
        {
            foreach (var (target, pointerPressed, keyDown) in _overlayTargets)
            {
                target.RemoveHandler(InputElement.PointerPressedEvent, pointerPressed);
                target.RemoveHandler(InputElement.KeyDownEvent, keyDown);
            }

            _overlayTargets.Clear();
        }
    }
}
