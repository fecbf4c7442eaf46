using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// Plan 11 Part 6: own through-window arrow-key focus movement instead of leaning on the
/// (unreliable across popup/window roots) platform tab-cycling engines. Focus movement is
/// spatial — the nearest element that lies in the pressed direction — over an explicit
/// target set (<see cref="TargetClass"/>) plus built-in <see cref="Button"/>s.
/// Selection follows focus, matching keyboard-configuration lists in OS UI and Office.
/// Arrows are never stolen from typing surfaces (text boxes, combo boxes, sliders, the
/// card editor); open combo boxes and active sliders own their arrows outright.
/// </summary>
internal static class KeyboardFocusNavigation
{
    /// <summary>
    /// IsTarget accepts any focusable tab stop carrying this class, in addition to plain Buttons.
    /// </summary>
    public const string TargetClass = "dodalu-kb";

    public static bool IsActivateKey(Key key) => key is Key.Enter or Key.Space;

    public static bool IsArrowKey(Key key) => key is Key.Left or Key.Right or Key.Up or Key.Down;

    /// <summary>
    /// Registers a custom widget (numeric stepper, list row, now-list item) as an arrow stop.
    /// When <paramref name="activate"/> is given, Enter and Space run it while the control
    /// holds focus — for widgets that have no built-in activation of their own.
    /// </summary>
    public static void MarkTarget(Control control, Action? activate = null)
    {
        // A null action stays null, so no key handler is attached.
        MarkTarget(control, activate == null ? null : _ => activate());
    }

    /// <summary>
    /// As above, but hands the key event to the activation so repeating keys can be throttled
    /// (a held Enter must not rip through a multi-week lookup batch at key-repeat speed).
    /// </summary>
    public static void MarkTarget(Control control, Action<KeyEventArgs>? activate)
    {
        // IsTarget requires both Focusable and tab stop, so a marked control lacking either would
        // never be collected.
        control.Focusable = true;
        KeyboardNavigation.SetIsTabStop(control, true);
        if (!control.Classes.Contains(TargetClass))
        {
            control.Classes.Add(TargetClass);
        }

        // Focusable widgets are the default-theme keyboard-focus case (WAI-ARIA composite
        // pattern: one focus stop, focused item keeps its own appearance). Marked widgets
        // like list rows carry a td-cur selection tint as their default assumption, so a
        // focus adorner on top of it was one cue too many.
        control.FocusAdorner = null;

        // Without an activation the control is only an arrow stop; Enter and Space keep their
        // default handling.
        if (activate == null) return;

        // Registered without handledEventsToo, so a key the control or a child already handled
        // never activates.
        control.AddHandler(InputElement.KeyDownEvent, (_, args) =>
        {
            // Without the focus guard the activation fires move-first (the arrow handlers
            // deliberately leave Up/Down bubbling so spinners can adjust), yanking focus to
            // another widget while it still holds focus. Ctrl+Enter is the card dialog's
            // submit; Ctrl+Space IME-toggles — an activation claiming either would shadow a
            // global binding.
            if (!IsActivateKey(args.Key) || !IsSelfFocused(control))
            {
                return;
            }

            // Shift is still allowed, so Shift+Enter and Shift+Space activate.
            if ((args.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt
                | KeyModifiers.Meta)) != 0)
            {
                return;
            }

            activate(args);
            // Marking it handled keeps later bubbling handlers from acting on the same key.
            args.Handled = true;
        }, RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Move focus to the most useful stop inside a freshly shown panel: the first visible,
    /// enabled text field, falling back to its first tab stop.
    /// </summary>
    public static void ScheduleFocusInto(Control root)
    {
        // Loaded priority runs after the panel is attached and laid out; an unattached root makes
        // TryFocusInto return false.
        Dispatcher.UIThread.Post(() => TryFocusInto(root), DispatcherPriority.Loaded);
    }

    /// <summary>Focuses the box with its text selected, so typing replaces it.</summary>
    public static void FocusAndSelectAll(this TextBox box)
    {
        box.Focus();
        box.SelectAll();
    }

    public static bool TryFocusInto(Control root)
    {
        if (!root.IsAttachedToVisualTree()) return false;

        foreach (TextBox? box in EnumerateVisible(root).OfType<TextBox>()
            .Where(IsUsableField))
        {
            // The first usable box in visual-tree order wins; SelectAll lets typing replace the
            // existing value.
            box.Focus();
            box.SelectAll();
            return true;
        }

        // Plan 12 P12.10: a text editor as a panel's only field (the card dialog's Body
        // auto-edit) takes the panel focus too — otherwise Tab from the Type combo box
        // stalls before reaching the scroll viewer it auto-hosts.
        foreach (TextEditor? editor in EnumerateVisible(root).OfType<TextEditor>()
            .Where(editor => editor.IsEnabled))
        {
            editor.Focus();
            return true;
        }

        if (TryFocusFirst(root))
        {
            return true;
        }

        // Last resort: the root itself takes focus, so focus still leaves the previous panel.
        root.Focusable = true;
        return root.Focus();
    }

    /// <summary>
    /// Attempts to move keyboard focus to the nearest target inside <paramref name="root"/>.
    ///
    /// The search is deliberately bounded: <see cref="Rect"/> comparison alone
    /// would also see sibling TabPages (owned by the same TabControl) and other peers. When
    /// focus already lives inside a popup the search narrows to that popup's visual
    /// subtree, and <paramref name="filter"/> lets callers exclude targets that are inert
    /// in the current mode (closed combo boxes, collapsed action rows, etc.).
    ///
    /// Returns false when the key is not an arrow, the event is already handled, focus
    /// is inside a typing surface, or no sensible target exists. In that last case the arrow
    /// still falls through, so Enter can take the close/OK path.
    /// </summary>
    public static bool TryHandleArrowKey(
        Control root,
        KeyEventArgs args,
        Func<Control, bool>? filter = null)
    {
        if (!IsArrowKey(args.Key) || args.Handled)
        {
            return false;
        }

        IInputElement? focused = GetFocusedElement(root);
        if (IsTypingSurface(focused))
        {
            return false;
        }

        Control scope = LightDismissPopupHelper.FindContainingContent(focused as Visual) ?? root;
        IReadOnlyList<Control> targets = CollectTargets(scope);
        if (filter != null)
        {
            // Filtering happens before indexing, so every later index and rect refers to the
            // filtered list.
            targets = targets.Where(filter).ToList();
        }

        if (targets.Count == 0)
        {
            return false;
        }

        // -1 when nothing is focused or focus sits outside every target; then Left/Up pick the
        // last stop and Right/Down the first.
        int current = IndexOfTarget(targets, focused as Visual);
        int next = current < 0
            ? DefaultIndex(targets, args.Key)
            : FindSpatialNeighborIndex(CaptureBounds(scope, targets), current, args.Key);

        // No neighbor in the pressed direction leaves the key unhandled for others.
        if (next < 0 || next == current)
        {
            return false;
        }

        Control target = targets[next];
        target.Focus();
        target.BringIntoView();
        args.Handled = true;
        return true;
    }

    /// <summary>
    /// Focuses the first target a panel offers, for callers that open a mode whose own
    /// arrow handling (not this layer's spatial search) decides where focus goes next.
    /// </summary>
    public static bool TryFocusFirst(Control root)
    {
        // Collect is pre-order, so this is the outermost, earliest stop in visual-tree order.
        Control? first = CollectTargets(root).FirstOrDefault();
        if (first == null)
        {
            return false;
        }

        first.Focus();
        first.BringIntoView();
        return true;
    }

    /// <summary>
    /// Collects the visible, enabled arrow stops under <paramref name="root"/> in visual-tree order.
    /// </summary>
    public static IReadOnlyList<Control> CollectTargets(Control root)
    {
        List<Control> list = new();
        Collect(root, list);
        return list;
    }

    /// <summary>
    /// Index of the stop spatially nearest <paramref name="current"/> in the pressed direction.
    /// The score is the gap along the pressed axis plus a fraction of the center offset, plus
    /// three times the cross-axis gap, so aligned stops win over nearer but offset ones.
    /// </summary>
    internal static int FindSpatialNeighborIndex(IReadOnlyList<Rect> rects, int current, Key key)
    {
        // An out-of-range current is treated like having no neighbor.
        if (current < 0 || current >= rects.Count) return -1;

        Rect from = rects[current];
        int best = -1;
        double bestScore = double.PositiveInfinity;
        for (int i = 0; i < rects.Count; i++)
        {
            if (i == current) continue;
            Rect to = rects[i];
            if (!IsInDirection(from, to, key)) continue;

            double score = DirectionScore(from, to, key);
            // Strict less-than keeps the earlier stop in visual-tree order on a tie.
            if (score < bestScore)
            {
                bestScore = score;
                best = i;
            }
        }

        return best;
    }

    /// <summary>
    /// True when a text-entry surface or an arrow-owning widget (spinner, slider, combo box)
    /// holds the focused element.
    /// </summary>
    internal static bool IsTypingSurface(IInputElement? element)
    {
        // Walking up the visual parents lets an inner part, such as an editor's TextArea, count
        // for its owner. A null element gives false.
        for (Visual? visual = element as Visual; visual != null; visual = visual.GetVisualParent())
        {
            if (visual is TextBox or NumericUpDown or Slider or ComboBox or TextEditor or TextArea)
            {
                return true;
            }
        }

        return false;
    }

    private static void Collect(Control node, List<Control> list)
    {
        if (!node.IsVisible || !node.IsEnabled)
        {
            // Skip whole subtrees: collapsed rows and hidden context menus must never be
            // offered as arrow stops.
            return;
        }

        // A parent is added before its children, so nested targets both appear, outer first.
        if (IsTarget(node))
        {
            list.Add(node);
        }

        foreach (Control child in node.GetVisualChildren().OfType<Control>())
        {
            Collect(child, list);
        }
    }

    private static bool IsTarget(Control control)
    {
        if (!control.Focusable || !control.IsEnabled
            || !KeyboardNavigation.GetIsTabStop(control))
        {
            return false;
        }

        // Repeat buttons belong to the parent spinner, not the arrow layer.
        if (control is RepeatButton)
        {
            return false;
        }

        return control is Button || control.Classes.Contains(TargetClass);
    }

    private static int IndexOfTarget(IReadOnlyList<Control> targets, Visual? focused)
    {
        if (focused == null) return -1;
        for (int i = 0; i < targets.Count; i++)
        {
            Control target = targets[i];
            // Focus can live on an inner editor named by a child TargetName (card lead field).
            if (ReferenceEquals(target, focused) || target.IsVisualAncestorOf(focused))
                return i;
        }
        return -1;
    }

    private static int DefaultIndex(IReadOnlyList<Control> targets, Key key)
    {
        return key is Key.Left or Key.Up ? targets.Count - 1 : 0;
    }

    private static IReadOnlyList<Rect> CaptureBounds(Control root, IReadOnlyList<Control> targets)
    {
        Rect[] rects = new Rect[targets.Count];
        for (int i = 0; i < targets.Count; i++)
        {
            Control target = targets[i];
            // Translating into root space lets stops under different parents be compared; when no
            // translation exists, the parent-relative Bounds are used instead.
            Point? origin = target.TranslatePoint(new Point(), root);
            rects[i] = origin.HasValue
                ? new Rect(origin.Value, target.Bounds.Size)
                : target.Bounds;
        }

        return rects;
    }

    private static bool IsInDirection(Rect from, Rect to, Key key)
    {
        // Centers must differ by more than one unit along the axis, so stops centered in the same
        // column never qualify for Left or Right.
        Point a = from.Center;
        Point b = to.Center;
        return key switch
        {
            Key.Right => b.X > a.X + 1,
            Key.Left => b.X < a.X - 1,
            Key.Down => b.Y > a.Y + 1,
            Key.Up => b.Y < a.Y - 1,
            _ => false,
        };
    }

    /// <summary>
    /// Example, Right from (0,0,100,20): to (120,0,50,20) scores 20 + 95*0.15 = 34.25; to
    /// (110,40,50,20) scores 10 + 85*0.15 + 20*3 = 82.75, so the aligned stop wins.
    /// </summary>
    private static double DirectionScore(Rect from, Rect to, Key key)
    {
        double primary = key switch
        {
            Key.Right => Math.Max(0, to.X - from.Right) + Math.Max(0, to.Center.X - from.Center.X) * 0.15,
            Key.Left => Math.Max(0, from.X - to.Right) + Math.Max(0, from.Center.X - to.Center.X) * 0.15,
            Key.Down => Math.Max(0, to.Y - from.Bottom) + Math.Max(0, to.Center.Y - from.Center.Y) * 0.15,
            Key.Up => Math.Max(0, from.Y - to.Bottom) + Math.Max(0, from.Center.Y - to.Center.Y) * 0.15,
            _ => double.PositiveInfinity,
        };

        double orthogonal = (key is Key.Left or Key.Right)
            ? OrthogonalGap(from.Top, from.Bottom, to.Top, to.Bottom)
            : OrthogonalGap(from.Left, from.Right, to.Left, to.Right);

        return primary + (orthogonal * 3d);
    }

    private static double OrthogonalGap(double fromStart, double fromEnd, double toStart, double toEnd)
    {
        // Overlapping spans give 0; otherwise the distance between nearest edges, e.g. spans 0..20
        // and 40..60 give 20. Spans that just touch also give 0.
        return Math.Min(fromEnd, toEnd) - Math.Max(fromStart, toStart) > 0
            ? 0
            : Math.Min(Math.Abs(toStart - fromEnd), Math.Abs(fromStart - toEnd));
    }

    private static IEnumerable<Control> EnumerateVisible(Control root)
    {
        // Visual subtree only, not logical Descendants(): the logical walk follows strong
        // TemplatedParent links out of inline embedded popups, so a focus search inside a
        // dialog's docked Find bar would wander into the independent Help popup.
        foreach (Control control in root.GetVisualDescendants().OfType<Control>())
        {
            if (control.IsVisible && control.IsEnabled)
            {
                yield return control;
            }
        }
    }

    private static bool IsUsableField(TextBox box)
    {
        // Adds Focusable and not read-only on top of the visibility and enabled checks.
        return box.IsVisible && box.IsEnabled && box.Focusable && !box.IsReadOnly;
    }

    private static IInputElement? GetFocusedElement(Control root)
    {
        // Null when the root has no TopLevel or focus manager; callers then see no focused
        // element.
        return TopLevel.GetTopLevel(root)?.FocusManager?.GetFocusedElement();
    }

    private static bool IsSelfFocused(Control control)
    {
        // Reference equality: focus on a child of the control does not count.
        return ReferenceEquals(GetFocusedElement(control), control);
    }
}
