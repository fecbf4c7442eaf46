/*
 * Builds the tag-filter interface for the dashboard board and its stage columns, and runs the
 * pointer-driven drag gesture with its floating ghost image. A filter is a StageTagFilter, which
 * holds a set of selected tag ids and an untagged flag. Static helpers project, compare, copy and
 * fully populate filters. Column headers show a filter as read-only chips, while a light-dismiss
 * popup edits the caller's filter in place and calls onPersist after each change and once more
 * when it closes. WireDragSource uses the shared _drag* fields across its press, move and release
 * handlers, so a move past a small threshold starts a drag and a release without one counts as a
 * click. For card drags, the ghost bitmap may be saved as a PNG and handed with the payload to
 * CardCrossInstanceDragBridge so another running instance can take the drop.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.MetalOculus.Avalonia;
using VelmeRex.MetalChain.Abstractions;
using MarkView.Avalonia;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    /// <summary>
    /// Keeps only the column's tag ids that the board filter also selects, matching
    /// case-insensitively but keeping the column's casing. Untagged survives only when the column
    /// has untagged cards and the board includes them. Example: board {A, b} and column {a, C} give
    /// {a}.
    /// </summary>
    internal static StageTagFilter ProjectBoardFilterOntoColumn(
        StageTagFilter boardFilter,
        IReadOnlyCollection<string> columnTagIds,
        bool columnHasUntagged)
    {
        var projected = new StageTagFilter { IncludeUntagged = columnHasUntagged && boardFilter.IncludeUntagged };
        foreach (var id in columnTagIds)
        {
            if (boardFilter.SelectedTagIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                projected.SelectedTagIds.Add(id);
        }
        return projected;
    }

    /// <summary>
    /// The untagged flags must match first, then the counts, then every left id must be in right,
    /// ignoring case. Example: {A} and {a} are equal; {A} and {A, B} fail on count.
    /// </summary>
    internal static bool TagFiltersEqual(StageTagFilter left, StageTagFilter right)
    {
        if (left.IncludeUntagged != right.IncludeUntagged)
            return false;
        if (left.SelectedTagIds.Count != right.SelectedTagIds.Count)
            return false;
        return left.SelectedTagIds.All(tagId => right.SelectedTagIds.Contains(tagId, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// When no board filter is stored, a fresh fully selected one is built on each call and is not
    /// written back to _boardTagFilter.
    /// </summary>
    private StageTagFilter GetOrCreateBoardTagFilter(
        IReadOnlyList<TagDefinition> boardTags,
        bool hasUntaggedCards) =>
        _boardTagFilter ?? CreateFullySelectedFilter(boardTags, hasUntaggedCards);

    /// <summary>
    /// Fully selected means every given tag id, plus the untagged flag only when untagged cards
    /// exist.
    /// </summary>
    private static StageTagFilter CreateFullySelectedFilter(
        IReadOnlyList<TagDefinition> tags,
        bool hasUntaggedCards)
    {
        var filter = new StageTagFilter { IncludeUntagged = hasUntaggedCards };
        foreach (var tag in tags)
            filter.SelectedTagIds.Add(tag.Id);
        return filter;
    }

    /// <summary>
    /// Copies the ids into the clone's own set, so toggling the clone does not change the source.
    /// </summary>
    private static StageTagFilter CloneTagFilter(StageTagFilter source)
    {
        var clone = new StageTagFilter { IncludeUntagged = source.IncludeUntagged };
        foreach (var id in source.SelectedTagIds)
            clone.SelectedTagIds.Add(id);
        return clone;
    }

    /// <summary>
    /// Returns null when the stage has no stored filter, when that filter counts as cleared, or
    /// when it hides nothing in this column. Chips therefore appear only while the filter actually
    /// narrows the column.
    /// </summary>
    private Control? CreateStageFilterChips(
        string stageId,
        IReadOnlyList<TagDefinition> columnTags,
        bool hasUntaggedCards)
    {
        if (!_stageTagFilters.TryGetValue(stageId, out var filter))
            return null;

        // A case-insensitive set, so the narrowing check matches ids whatever their casing.
        var columnTagIds = columnTags.Select(tag => tag.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fullySelected = IsTagFilterCleared(filter);
        var noNarrowing = !IsTagFilterNarrowed(columnTagIds, hasUntaggedCards, filter);
        if (fullySelected || noNarrowing)
            return null;

        return CreateFilterChips(filter, columnTags, hasUntaggedCards);
    }

    /// <summary>
    /// Chips list what stays visible: Untagged first, when the column has untagged cards and they
    /// are included, then the selected tags in the order of tags. The result is null when no chip
    /// was added.
    /// </summary>
    private Control CreateFilterChips(
        StageTagFilter filter,
        IReadOnlyList<TagDefinition> tags,
        bool hasUntaggedCards)
    {
        var panel = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        if (hasUntaggedCards && filter.IncludeUntagged)
            panel.Children.Add(CreateFilterChip("Untagged", "#90a4ae"));
        foreach (var tag in tags.Where(tag => filter.SelectedTagIds.Contains(tag.Id)))
            panel.Children.Add(CreateFilterChip(tag.Title, tag.Color));
        return panel.Children.Count == 0 ? null : panel;
    }

    /// <summary>
    /// Both the background and the text ink come from the tag colour, and each palette call gets
    /// the same fallback colour.
    /// </summary>
    private Border CreateFilterChip(string title, string color)
    {
        var chip = new Border
        {
            Background = BoardColorPalette.BrushOrFallback(color, "#64b5f6"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 1),
            Margin = new Thickness(0, 0, 4, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        chip.Child = new TextBlock
        {
            Text = title,
            FontSize = ColumnStackSpacing,
            FontWeight = FontWeight.SemiBold,
            Foreground = BoardColorPalette.ContrastingInk(color, "#64b5f6"),
            VerticalAlignment = VerticalAlignment.Center
        };
        return chip;
    }

    /// <summary>
    /// Only one tag filter popup is open at a time, because an open one is closed first. A Window
    /// host is required, taken from the top level or else from an ancestor; without one the method
    /// returns and shows nothing.
    /// </summary>
    private void ShowTagFilterPopup(
        Control launcher,
        StageTagFilter filter,
        IReadOnlyList<TagDefinition> availableTags,
        bool hasUntaggedCards,
        Action onPersist)
    {
        if (_tagFilterPopup is { IsOpen: true })
            _tagFilterPopup.Close();

        if (TopLevel.GetTopLevel(this) is not Window hostWindow)
            hostWindow = this.FindAncestorOfType<Window>() as Window;
        if (hostWindow is null)
            return;

        // Declared before the content is built so the dismiss lambda can capture it. It is
        // assigned only once ShowNear returns, so a dismiss before then does nothing.
        Popup? hostPopup = null;
        Control content = BuildTagFilterPopupContent(
            filter,
            availableTags,
            hasUntaggedCards,
            onPersist,
            () => hostPopup?.Close(),
            launcher);

        // Cap keeps filter popups within the window.
        content.MaxWidth = Math.Min(420, Math.Max(280, hostWindow.Bounds.Width - 100));

        // The close callback clears _tagFilterPopup only if it still points at this popup, so an
        // older popup closing late cannot drop the reference to a newer one. It then persists and
        // runs any board render that was deferred while the popup was open.
        hostPopup = LightDismissPopupHelper.ShowNear(
            hostWindow,
            launcher,
            content,
            280,
            120,
            () =>
            {
                if (ReferenceEquals(_tagFilterPopup, hostPopup))
                    _tagFilterPopup = null;
                onPersist();
                if (_tagFilterRenderPending)
                {
                    _tagFilterRenderPending = false;
                    RenderBoard();
                }
            },
            true);

        // Kept so that the next call can close this popup before opening another.
        _tagFilterPopup = hostPopup;
        // Posted at Input priority so focus is set after the popup content is in the visual tree.
        // The first Button among the content's descendants gets focus.
        Dispatcher.UIThread.Post(
            () => content.GetVisualDescendants().OfType<Button>().FirstOrDefault()?.Focus(),
            DispatcherPriority.Input);
    }

    /// <summary>
    /// Every chip changes the passed filter directly and calls onPersist. No copy is made, so the
    /// caller's filter object holds the live state.
    /// </summary>
    private Control BuildTagFilterPopupContent(
        StageTagFilter filter,
        IReadOnlyList<TagDefinition> availableTags,
        bool hasUntaggedCards,
        Action onPersist,
        Action dismiss,
        Control manageTagsLauncher)
    {
        var panel = new StackPanel { Spacing = CardDocumentIconRestGlyph };
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        var actionGroup = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        var selectAll = CreateTextActionChip("Select all");
        var selectNone = CreateTextActionChip("Select none");
        actionGroup.Children.Add(selectAll);
        actionGroup.Children.Add(selectNone);
        actions.Children.Add(actionGroup);
        // The gear closes the popup before raising the request for the board tags editor.
        var gear = CreateIconButton(GearIconPath, "Board tags", 28, null);
        gear.Click += (_, _) =>
        {
            dismiss();
            _ = ShowBoardTagsDialogAsync(manageTagsLauncher);
        };
        actions.Children.Add(gear.WithGridColumn(1));
        panel.Children.Add(actions);

        var chips = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        // Stays null when there are no untagged cards, so the select all and select none handlers
        // check for it before restyling.
        Button? untaggedChip = null;
        // Lets select all and select none restyle each tag chip in place without rebuilding the
        // popup.
        var tagChipMap = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        if (hasUntaggedCards)
        {
            untaggedChip = CreateToggleChip(
                "Untagged",
                "#90a4ae",
                filter.IncludeUntagged);
            // Flips the flag, then restyles from the new value before persisting.
            untaggedChip.Click += (_, _) =>
            {
                filter.IncludeUntagged = !filter.IncludeUntagged;
                ApplyToggleChipLook(untaggedChip, "Untagged", "#90a4ae", filter.IncludeUntagged);
                onPersist();
            };
            chips.Children.Add(untaggedChip);
        }
        foreach (var tag in availableTags)
        {
            var selected = filter.SelectedTagIds.Contains(tag.Id);
            var chip = CreateToggleChip(tag.Title, tag.Color, selected);
            chip.Click += (_, _) =>
            {
                // Toggles membership, and the chip look is then read back from the resulting set
                // rather than assumed.
                if (filter.SelectedTagIds.Contains(tag.Id))
                    filter.SelectedTagIds.Remove(tag.Id);
                else
                    filter.SelectedTagIds.Add(tag.Id);
                ApplyToggleChipLook(chip, tag.Title, tag.Color, filter.SelectedTagIds.Contains(tag.Id));
                onPersist();
            };
            // Stored after its click handler is wired; the map is only read by the select all and
            // select none handlers below.
            tagChipMap[tag.Id] = chip;
            chips.Children.Add(chip);
        }
        panel.Children.Add(chips);

        // Resets to the same state CreateFullySelectedFilter builds: every available tag, with
        // untagged included only when untagged cards exist.
        selectAll.Click += (_, _) =>
        {
            filter.IncludeUntagged = hasUntaggedCards;
            filter.SelectedTagIds.Clear();
            foreach (var tag in availableTags)
                filter.SelectedTagIds.Add(tag.Id);
            if (untaggedChip is not null)
                ApplyToggleChipLook(untaggedChip, "Untagged", "#90a4ae", filter.IncludeUntagged);
            foreach (var (tagId, chip) in tagChipMap)
            {
                // Finds the tag's title and colour, which ApplyToggleChipLook needs to redraw the
                // chip.
                if (availableTags.FirstOrDefault(tag => tag.Id == tagId) is { } tag)
                    ApplyToggleChipLook(chip, tag.Title, tag.Color, true);
            }
            onPersist();
        };
        // Select none clears the untagged flag as well as every tag, so nothing in the filter is
        // selected.
        selectNone.Click += (_, _) =>
        {
            filter.IncludeUntagged = false;
            filter.SelectedTagIds.Clear();
            if (untaggedChip is not null)
                ApplyToggleChipLook(untaggedChip, "Untagged", "#90a4ae", filter.IncludeUntagged);
            foreach (var (tagId, chip) in tagChipMap)
            {
                if (availableTags.FirstOrDefault(tag => tag.Id == tagId) is { } tag)
                    ApplyToggleChipLook(chip, tag.Title, tag.Color, false);
            }
            onPersist();
        };

        // Frame colours follow IsDark; the popup sizing cap is applied to this border by the
        // caller.
        return new Border
        {
            Background = new SolidColorBrush(Color.Parse(IsDark ? "#222832" : "#ffffff")),
            BorderBrush = new SolidColorBrush(Color.Parse(IsDark ? "#566173" : "#d8dee8")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(ColumnStackSpacing),
            Padding = new Thickness(16),
            Child = panel
        };
    }

    /// <summary>
    /// The board tags editor belongs to the host, so this asks for it through ManageTagsRequested.
    /// </summary>
    private Task ShowBoardTagsDialogAsync(Control launcher)
    {
        // Raises the event and completes at once; with no subscriber nothing happens, and the
        // host's handling is never awaited.
        ManageTagsRequested?.Invoke(this, launcher);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A borderless, transparent text button whose only focus cue is the yellow border added by
    /// WireChipFocusChrome; at rest it has no border.
    /// </summary>
    private Button CreateTextActionChip(string title)
    {
        var chip = new Button
        {
            Content = title,
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4),
            Margin = new Thickness(0, 0, 6, 4),
            MinHeight = 0,
            FontSize = CardDocumentIconRestGlyph,
            FontWeight = FontWeight.SemiBold,
            Foreground = MutedBrush(),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            FocusAdorner = null
        };
        WireChipFocusChrome(chip, Brushes.Transparent, new Thickness(0));
        return chip;
    }

    /// <summary>
    /// The content must be a TextBlock, because ApplyToggleChipLook finds the label that way and
    /// does nothing otherwise. The first look is applied after focus wiring, so both share the same
    /// border rules.
    /// </summary>
    private Button CreateToggleChip(string title, string color, bool selected)
    {
        var chip = new Button
        {
            CornerRadius = new CornerRadius(ColumnStackSpacing),
            Padding = new Thickness(8, 3),
            Margin = new Thickness(0, 0, 6, 6),
            MinHeight = 0,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            FocusAdorner = null
        };
        chip.Content = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        WireChipFocusChrome(chip, Brushes.Transparent, new Thickness(0));
        ApplyToggleChipLook(chip, title, color, selected);
        return chip;
    }

    /// <summary>
    /// Focus adds a 1.5-thick accent yellow border, and losing focus restores the given rest brush
    /// and thickness.
    /// </summary>
    private static void WireChipFocusChrome(Button chip, IBrush restBorder, Thickness restThickness)
    {
        chip.GotFocus += (_, _) =>
        {
            chip.BorderBrush = DodaluBrand.AccentYellowBrush;
            chip.BorderThickness = new Thickness(1.5);
        };
        chip.LostFocus += (_, _) =>
        {
            chip.BorderBrush = restBorder;
            chip.BorderThickness = restThickness;
        };
    }

    /// <summary>
    /// Unselected chips keep their colour but drop to 0.45 opacity. A focused chip keeps its yellow
    /// border, so clicking it to toggle does not erase the focus cue.
    /// </summary>
    private void ApplyToggleChipLook(Button chip, string title, string color, bool selected)
    {
        if (chip.Content is not TextBlock label)
            return;
        label.Text = title;
        chip.Opacity = selected ? 1 : 0.45;
        chip.Background = BoardColorPalette.BrushOrFallback(color, "#64b5f6");
        label.Foreground = BoardColorPalette.ContrastingInk(color, "#64b5f6");
        if (chip.IsFocused)
        {
            chip.BorderBrush = DodaluBrand.AccentYellowBrush;
            chip.BorderThickness = new Thickness(1.5);
            return;
        }
        chip.BorderBrush = Brushes.Transparent;
        chip.BorderThickness = new Thickness(0);
    }

    /// <summary>
    /// Shortcut that collapses hidden actions instead of keeping their space.
    /// </summary>
    private void WireHoverReveal(Control host, params Control[] reveals) =>
        WireHoverReveal(host, reveals, preserveSpace: false);

    /// <summary>
    /// Wires hover and focus reveal of actions on a host control. In board edit mode,
    /// reveal actions stay visible.
    /// </summary>
    private void WireHoverReveal(Control host, Control[] reveals, bool preserveSpace)
    {
        if (reveals.Length == 0)
            return;

        // In edit mode the actions are shown and no handlers are attached, so leaving edit mode
        // later does not make them hover-driven for this host.
        if (_isBoardEditing)
        {
            foreach (var reveal in reveals)
                SetHoverReveal(reveal, visible: true, preserveSpace);
            return;
        }

        foreach (var reveal in reveals)
            SetHoverReveal(reveal, visible: false, preserveSpace);

        // Per-host flag that keeps the actions visible when the pointer leaves while focus is
        // still inside the host.
        var keyboardFocusShows = false;
        host.PointerEntered += (_, _) =>
        {
            foreach (var reveal in reveals)
                SetHoverReveal(reveal, visible: true, preserveSpace);
        };
        // Edit mode is checked at event time here, so hover does not hide actions if editing has
        // since started.
        host.PointerExited += (_, _) =>
        {
            if (_isBoardEditing || keyboardFocusShows)
                return;
            foreach (var reveal in reveals)
                SetHoverReveal(reveal, visible: false, preserveSpace);
        };

        // Focus anywhere within the host reveals the actions too.
        host.AddHandler(InputElement.GotFocusEvent, (_, _) =>
        {
            // Registered with handledEventsToo, so focus entering any child still reveals the
            // actions even if that child marked the event handled.
            if (_isBoardEditing)
                return;
            keyboardFocusShows = true;
            foreach (var reveal in reveals)
                SetHoverReveal(reveal, visible: true, preserveSpace);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        // Losing focus hides the actions and clears the focus flag, whether or not the pointer is
        // still over the host.
        host.AddHandler(InputElement.LostFocusEvent, (_, _) =>
        {
            if (_isBoardEditing)
                return;
            keyboardFocusShows = false;
            foreach (var reveal in reveals)
                SetHoverReveal(reveal, visible: false, preserveSpace);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// With preserveSpace, hidden actions keep their layout slot at opacity 0 with hit testing off,
    /// so nearby content does not shift. Otherwise IsVisible collapses them, and opacity is reset
    /// to 1 in case the other mode had zeroed it.
    /// </summary>
    private static void SetHoverReveal(Control reveal, bool visible, bool preserveSpace)
    {
        if (preserveSpace)
        {
            reveal.IsVisible = true;
            reveal.Opacity = visible ? 1 : 0;
            reveal.IsHitTestVisible = visible;
            return;
        }

        reveal.Opacity = 1;
        reveal.IsVisible = visible;
        reveal.IsHitTestVisible = visible;
    }

    /// <summary>
    /// A press records the gesture, a move past the threshold starts the drag, and a release with
    /// no drag counts as a click that calls onClick.
    /// </summary>
    private void WireDragSource(
        Control handle,
        string payload,
        Control ghostVisual,
        Action<KeyModifiers>? onClick = null)
    {
        handle.PointerPressed += (_, args) =>
        {
            // Ignores presses that are already handled, presses on a bucket expand visual, and
            // presses that are not the left button.
            if (args.Handled ||
                IsBucketExpandVisual(args.Source as Avalonia.Visual) ||
                !args.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
                return;
            _dragStart = args.GetPosition(handle);
            _dragPayload = payload;
            _dragPressArgs = args;
            _dragSourceVisual = ghostVisual;
        };
        handle.PointerMoved += async (_, args) =>
        {
            // The case-insensitive payload check means only the handle that recorded the press can
            // start a drag from these shared fields.
            if (_dragStart is null || _dragPressArgs is null || _dragPayload is null ||
                !string.Equals(_dragPayload, payload, StringComparison.OrdinalIgnoreCase) ||
                !args.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
                return;
            var delta = args.GetPosition(handle) - _dragStart.Value;
            // The threshold is checked per axis: a move of (5, 5) is still a possible click, while
            // (6, 0) starts a drag.
            if (Math.Abs(delta.X) < 6 && Math.Abs(delta.Y) < 6)
                return;
            var pressArgs = _dragPressArgs;
            var sourceVisual = _dragSourceVisual ?? handle;
            // Cleared before the awaits so later move events cannot start a second drag, and so
            // the release that ends this drag is not taken as a click.
            _dragStart = null;
            _dragPressArgs = null;
            ShowDragGhost(sourceVisual, args.GetPosition(this));
            var sourceAvaloniaVisual = sourceVisual as Visual;
            if (sourceAvaloniaVisual is not null)
            {
                // The original opacity is kept in a field so the finally block can restore it
                // after the drag.
                _dragGhostOpacity = sourceAvaloniaVisual.Opacity;
                // Dim the source while it is being dragged.
                sourceAvaloniaVisual.Opacity = 0.35;
            }

            // When crossPayload is null, nothing is published for another instance.
            var (dataTransfer, crossPayload) = await BuildDragDataTransferAsync(payload);

            // Card drags also publish the payload and a ghost image so another
            // running instance can accept the drop.
            var isCardDrag = payload.StartsWith(CardDragPrefix, StringComparison.OrdinalIgnoreCase);
            string? ghostPng = null;
            if (isCardDrag && crossPayload is not null)
            {
                ghostPng = TrySaveDragGhostPng();
                CardCrossInstanceDragBridge.Begin(crossPayload, ghostPng);
            }
            // Kept true for the length of the drag; the finally block always resets it.
            _ownCardDragActive = isCardDrag;

            try
            {
                // Non-card drags stay Move-only.
                var allowed = isCardDrag
                    ? DragDropEffects.Move | DragDropEffects.Copy
                    : DragDropEffects.Move;
                // Card drags allow Move or Copy; any other drag allows Move only. The original
                // press event must be passed in to start the platform drag.
                var finalEffect = await DragDrop.DoDragDropAsync(pressArgs, dataTransfer, allowed);

                if (isCardDrag && crossPayload is not null)
                {
                    // When nothing accepted the drop and the screen position is known, the bridge
                    // is told where the pointer was released. Returning skips EndIfOwned, but the
                    // finally block still restores the local state.
                    if (finalEffect == DragDropEffects.None &&
                        ScreenMouse.TryGetPosition(out var releasePoint))
                    {
                        CardCrossInstanceDragBridge.SignalReleased(releasePoint.X, releasePoint.Y);
                        _ = ClearOwnedDragSessionSoonAsync();
                        // Another instance may still be claiming the drop; do not end
                        // the session inline.
                        return;
                    }

                    // Reached when the drop was accepted here or the release point is unknown, so
                    // the bridge session ends at once.
                    CardCrossInstanceDragBridge.EndIfOwned();
                }
            }
            finally
            {
                _ownCardDragActive = false;
                if (sourceAvaloniaVisual is not null)
                    sourceAvaloniaVisual.Opacity = _dragGhostOpacity;
                HideDragGhost();
                _dragPayload = null;
                _dragSourceVisual = null;
            }
        };
        // A click needs a press that is still recorded, which a started drag has cleared, with the
        // same payload, off any bucket expand visual. The shared fields are cleared on every
        // release either way.
        handle.PointerReleased += (_, args) =>
        {
            var isClick = _dragStart is not null &&
                          string.Equals(_dragPayload, payload, StringComparison.OrdinalIgnoreCase) &&
                          !IsBucketExpandVisual(args.Source as Avalonia.Visual);
            _dragStart = null;
            _dragPressArgs = null;
            _dragPayload = null;
            _dragSourceVisual = null;
            // Only a left-button click calls onClick, which receives the modifiers held at
            // release.
            if (isClick && args.InitialPressMouseButton == MouseButton.Left)
                onClick?.Invoke(args.KeyModifiers);
        };
    }

    /// <summary>
    /// Renders the source into a bitmap at its size rounded up. Sizes of one pixel or less are
    /// skipped, so a 0.4-wide source gives 1 and shows no ghost. Any exception hides the ghost
    /// instead of breaking the drag.
    /// </summary>
    private void ShowDragGhost(Control source, Point position)
    {
        try
        {
            var size = new PixelSize(
                Math.Max(1, (int)Math.Ceiling(source.Bounds.Width)),
                Math.Max(1, (int)Math.Ceiling(source.Bounds.Height)));
            if (size.Width <= 1 || size.Height <= 1)
                return;
            // The bitmap becomes the ghost image's source and is disposed by HideDragGhost.
            var target = new RenderTargetBitmap(size);
            target.Render(source);
            _dragGhostImage.Source = target;
            _dragGhostHost.Width = source.Bounds.Width;
            _dragGhostHost.Height = source.Bounds.Height;
            _dragGhostHost.IsVisible = true;
            MoveDragGhost(position);
        }
        catch
        {
            HideDragGhost();
        }
    }

    /// <summary>
    /// Saves the current drag ghost bitmap as a PNG for other instances.
    /// Null when there is no bitmap or saving fails; the drag still proceeds.
    /// </summary>
    private string? TrySaveDragGhostPng()
    {
        try
        {
            // Only a Bitmap source can be saved; anything else yields null.
            if (_dragGhostImage.Source is not Avalonia.Media.Imaging.Bitmap bitmap)
                return null;
            System.IO.Directory.CreateDirectory(CardCrossInstanceDragBridge.GhostDirectory);
            // The process id and a GUID in the name keep concurrent drags and instances from
            // overwriting each other's ghost files.
            var path = System.IO.Path.Combine(
                CardCrossInstanceDragBridge.GhostDirectory,
                $"{System.Environment.ProcessId}-{Guid.NewGuid().ToString("N")}.png");
            bitmap.Save(path, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
            return path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Does nothing without an image; otherwise it places the ghost 16 units up and left of the
    /// pointer.
    /// </summary>
    private void MoveDragGhost(Point position)
    {
        if (_dragGhostImage.Source is null)
            return;
        _dragGhostHost.IsVisible = true;
        Canvas.SetLeft(_dragGhostHost, position.X - 16);
        Canvas.SetTop(_dragGhostHost, position.Y - 16);
    }

    /// <summary>
    /// Detaches the image before disposing it and ignores errors from disposal. It also clears
    /// _foreignGhostPathLoaded and the card drop indicator, so ending a drag always removes the
    /// insertion marker.
    /// </summary>
    private void HideDragGhost()
    {
        _dragGhostHost.IsVisible = false;
        var oldSource = _dragGhostImage.Source;
        _dragGhostImage.Source = null;
        _foreignGhostPathLoaded = null;
        if (oldSource is System.IDisposable disposable)
        {
            try
            {
                disposable.Dispose();
            }
            catch
            {
            }
        }
        ClearCardDropIndicator();
    }

    /// <summary>
    /// Hides the drag ghost without releasing its image.
    /// </summary>
    private void SuppressDragGhostVisual()
    {
        // Pairs with RevealDragGhostAt, which can show the same image again later.
        _dragGhostHost.IsVisible = false;
    }

    /// <summary>
    /// Shows the drag ghost again at the given position if it still has an image.
    /// </summary>
    private void RevealDragGhostAt(Point position)
    {
        if (_dragGhostImage.Source is null)
            return;
        _dragGhostHost.IsVisible = true;
        MoveDragGhost(position);
    }

    /// <summary>
    /// Resets every drop-target field together, so no stale stage, card or bucket is left behind
    /// for the next drop.
    /// </summary>
    private void ClearCardDropIndicator()
    {
        _cardDropIndicator.IsVisible = false;
        _cardDropStageId = null;
        _cardDropBeforeCardId = null;
        _cardDropBucketId = null;
    }
}
