/*
 * Lays out the dashboard's stage columns: collapse toggling, effort bubbles for stages and
 * buckets, which bucket is shown open, packing a stage's cards into one or more side-by-side
 * stacks, and drag-resizing a column's width. State is held in view fields (_collapsedStageIds,
 * _stageTagFilters, _openBucketId and the _columnResize* fields), and most changes end in
 * RenderBoard, which rebuilds the board from that state. The prune methods drop entries whose
 * stage or bucket no longer exists in _state. A width drag runs in order: a grip press calls
 * BeginColumnWidthResize, pointer moves update a snapped preview width that ResolveStageWidthUnits
 * reports during rendering, and release or capture loss calls FinishColumnWidthResize, which
 * either raises ColumnWidthChangedRequested or re-renders.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    /// <summary>
    /// While the board is being edited every stage reports expanded, but the collapsed set is left
    /// intact so the previous state returns when editing ends.
    /// </summary>
    private bool IsStageCollapsed(string stageId)
        => !_isBoardEditing && _collapsedStageIds.Contains(stageId);

    private void ToggleStageCollapsed(string stageId)
    {
        if (_isBoardEditing || string.IsNullOrWhiteSpace(stageId)) return;
        // Remove returns false when the id was absent, so one call toggles: a collapsed stage is
        // expanded and an expanded one is collapsed.
        if (!_collapsedStageIds.Remove(stageId)) _collapsedStageIds.Add(stageId);
        // Listeners are notified before the synchronous re-render, so they see the updated set.
        CollapsedStagesChanged?.Invoke(this, CollapsedStageIds);
        RenderBoard();
    }

    private void PruneCollapsedStages()
    {
        if (_state is null || _collapsedStageIds.Count == 0) return;
        // Ids are compared case-insensitively against the current stages; any collapsed id without
        // a matching stage is dropped.
        var known = _state.Stages.Select(stage => stage.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _collapsedStageIds.RemoveWhere(id => !known.Contains(id));
    }

    private void PruneStageTagFilters()
    {
        if (_state is null || _stageTagFilters.Count == 0) return;
        var known = _state.Stages.Select(stage => stage.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The keys are copied with ToList first because removing from the dictionary while
        // enumerating its live key collection would throw.
        foreach (var stageId in _stageTagFilters.Keys.ToList())
            if (!known.Contains(stageId)) _stageTagFilters.Remove(stageId);
    }

    /// <summary>
    /// When splitForCollapsed is true the labels drop the effort suffix and are rounded up to whole
    /// values, which keeps them short in a narrow collapsed column.
    /// </summary>
    private void AppendStageEffortBubbles(Panel metrics, StageDefinition stage, bool splitForCollapsed)
    {
        if (_state is null || !ShouldShowEffortBubbles(EffortAggregates.StageHasAnyEffortSet(_state, _workFile, stage.Id))) return;
        var remaining = EffortAggregates.StageRemaining(_state, _workFile, stage.Id);
        var spent = EffortAggregates.StageSpent(_state, _workFile, stage.Id);
        var suffix = splitForCollapsed ? null : _state.EffortSuffix;
        bool showL = _state.Features.ShowsRemainingEffort, showD = _state.Features.ShowsSpentEffort;
        // A collapsed stage showing both amounts gets two separate round bubbles instead of one
        // combined bubble; every other case goes through CreateEffortSummaryBubble.
        if (showL && showD && splitForCollapsed)
        {
            var leftDot = CreateRoundBubble(CreateEffortAmountContent(true, EffortFormat.FormatLeftLabel(remaining, suffix, true)), elevateOnCard: false, effortBubble: true);
            ToolTip.SetTip(leftDot, "Remaining effort in this stage");
            metrics.Children.Add(leftDot);
            var doneDot = CreateRoundBubble(CreateEffortAmountContent(false, EffortFormat.FormatDoneLabel(spent, suffix, true)), elevateOnCard: false, effortBubble: true);
            ToolTip.SetTip(doneDot, "Spent effort in this stage");
            metrics.Children.Add(doneDot);
            return;
        }
        var bubble = CreateEffortSummaryBubble(remaining, spent, suffix, showL, showD, elevateOnCard: false,
            remainingTip: "Remaining effort in this stage", spentTip: "Spent effort in this stage", combinedTip: "Remaining and spent effort in this stage",
            ceilingWhole: splitForCollapsed);
        // The summary bubble is null when neither remaining nor spent effort is enabled, so
        // nothing is added.
        if (bubble is not null) metrics.Children.Add(bubble);
    }

    /// <summary>
    /// Unlike stage bubbles, bucket bubbles always keep the suffix, are not rounded, and are
    /// elevated because they sit on a card.
    /// </summary>
    private Control? CreateBucketEffortCluster(CardRecord bucket)
    {
        if (_state is null || !ShouldShowEffortBubbles(EffortAggregates.BucketHasAnyEffortSet(_state, _workFile, bucket.Id))) return null;
        return CreateEffortSummaryBubble(EffortAggregates.BucketRemaining(_state, _workFile, bucket.Id),
            EffortAggregates.BucketSpent(_state, _workFile, bucket.Id),
            _state.EffortSuffix,
            _state.Features.ShowsRemainingEffort, _state.Features.ShowsSpentEffort,
            elevateOnCard: true, remainingTip: "Remaining effort in this bucket", spentTip: "Spent effort in this bucket", combinedTip: "Remaining and spent effort in this bucket");
    }

    /// <summary>
    /// Chooses one bubble: combined when both amounts are shown, otherwise remaining only,
    /// otherwise spent only, and null when neither is shown. ceilingWhole is passed through to the
    /// label formatting.
    /// </summary>
    private Border? CreateEffortSummaryBubble(
        decimal remaining,
        decimal spent,
        string suffix,
        bool showRemaining,
        bool showSpent,
        bool elevateOnCard,
        string remainingTip,
        string spentTip,
        string combinedTip,
        bool ceilingWhole = false)
    {
        if (showRemaining && showSpent)
        {
            var pair = CreateRoundBubble(
                CreateCombinedEffortContent(EffortFormat.FormatLeftLabel(remaining, suffix, ceilingWhole), EffortFormat.FormatDoneLabel(spent, suffix, ceilingWhole)),
                elevateOnCard: elevateOnCard, effortBubble: true);
            ToolTip.SetTip(pair, combinedTip);
            return pair;
        }
        if (showRemaining)
        {
            var left = CreateRoundBubble(CreateEffortAmountContent(true, EffortFormat.FormatLeftLabel(remaining, suffix, ceilingWhole)), elevateOnCard: elevateOnCard, effortBubble: true);
            ToolTip.SetTip(left, remainingTip);
            return left;
        }
        if (showSpent)
        {
            var done = CreateRoundBubble(CreateEffortAmountContent(false, EffortFormat.FormatDoneLabel(spent, suffix, ceilingWhole)), elevateOnCard: elevateOnCard, effortBubble: true);
            ToolTip.SetTip(done, spentTip);
            return done;
        }
        return null;
    }

    private void OpenBucket(string bucketId, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Selection is applied before the open id changes; the re-render is posted rather than run
        // immediately.
        ApplyOpenBucketSelection(bucketId, modifiers);
        _openBucketId = bucketId;
        RenderBoardAfterPointer();
    }

    /// <summary>
    /// Clicking the expand row of an already open bucket closes it; otherwise it becomes the open
    /// bucket. Either way the bucket is selected and its card control focused first.
    /// </summary>
    private void HandleBucketExpandRowClick(CardRecord bucket, bool currentlyOpen, KeyModifiers modifiers)
    {
        ApplyOpenBucketSelection(bucket.Id, modifiers);
        if (FindCardControl(bucket.Id) is { } control) control.Focus();
        if (currentlyOpen)
        {
            CloseOpenBucket();
            return;
        }

        _openBucketId = bucket.Id;
        RenderBoardAfterPointer();
    }

    private void ApplyOpenBucketSelection(string bucketId, KeyModifiers modifiers)
    {
        // With a range or multi-select modifier the selection is extended only when the bucket's
        // live card is found; if it is not found, nothing is selected. Without those modifiers the
        // bucket becomes the only selection.
        if (IsRangeSelectModifier(modifiers) || IsMultiSelectModifier(modifiers))
        {
            if (TryGetLiveCard(bucketId, out var row) && row is not null)
                ApplyCardSelectionModifiers(row, modifiers);
            return;
        }

        SelectCardExclusive(bucketId);
    }

    /// <summary>
    /// A null or whitespace open id means no bucket is open; the comparison ignores case.
    /// </summary>
    private bool IsBucketOpen(string bucketId)
        => !string.IsNullOrWhiteSpace(_openBucketId) && string.Equals(_openBucketId, bucketId, StringComparison.OrdinalIgnoreCase);

    private void CloseOpenBucket()
    {
        // Returns early when nothing is open, so no needless re-render is posted.
        if (_openBucketId is null) return;
        _openBucketId = null;
        RenderBoardAfterPointer();
    }

    /// <summary>
    /// Rebuilding the full expanded column runs after pointer processing so layout never nests inside press dispatch.
    /// </summary>
    private void RenderBoardAfterPointer()
        => Dispatcher.UIThread.Post(RenderBoard, DispatcherPriority.Background);

    private void PruneOpenBucket()
    {
        // Without board state there is nothing to open, so the open id is cleared.
        if (_state is null || string.IsNullOrWhiteSpace(_openBucketId))
        {
            _openBucketId = null;
            return;
        }

        var card = _state.Cards.FirstOrDefault(card => string.Equals(card.Id, _openBucketId, StringComparison.OrdinalIgnoreCase));
        // The open bucket is cleared when its card no longer exists, is archived, or no longer
        // counts as a bucket.
        if (card is null || card.IsArchived || !DodaluBoardRules.IsBucket(card))
            _openBucketId = null;
    }

    /// <summary>
    /// Each stack in the host gets this stage's drop handlers, so cards can be dropped into any of
    /// its stacks.
    /// </summary>
    private Control CreateStageCardsHost(StageDefinition stage, IReadOnlyList<CardRecord> cards, int widthUnits, Control? trailingGhost = null)
        => CreatePackedCardsHost(stage, cards, widthUnits, control => AttachCardDropHandlers(control, stage.Id), trailingGhost: trailingGhost);

    private Control CreatePackedCardsHost(
        StageDefinition stage,
        IReadOnlyList<CardRecord> cards,
        int widthUnits,
        Action<Control> attachDrops,
        Thickness? contentMargin = null,
        Control? emptyTrailing = null,
        IBrush? emptyForeground = null,
        Control? trailingGhost = null)
    {
        // The default margin reserves space on the right edge only.
        var margin = contentMargin ?? new Thickness(0, 0, CardDocumentIconRestGlyph, 0);
        // A stage with no cards and no ghost gets a single stack holding the "No cards" line.
        if (cards.Count == 0 && trailingGhost is null) return CreateEmptyCardsHost(stage, margin, attachDrops, emptyTrailing, emptyForeground);
        // Zero or one width units use one vertical stack that keeps the cards in their given
        // order, followed by the ghost if there is one.
        if (widthUnits <= 1)
        {
            var packedStack = new StackPanel { Spacing = ColumnStackSpacing, Margin = margin };
            attachDrops(packedStack);
            if (cards.Count == 0) packedStack.Children.Add(CreateEmptyCardsLine(stage, emptyTrailing, emptyForeground));
            foreach (var card in cards) packedStack.Children.Add(CreateCard(card));
            if (trailingGhost is not null) packedStack.Children.Add(trailingGhost);
            return packedStack;
        }

        // Builds one equal star column per width unit; for example, 3 units gives "*,*,*".
        var columnDefinitions = string.Join(",", Enumerable.Repeat("*", widthUnits));
        var host = new Grid { ColumnDefinitions = new ColumnDefinitions(columnDefinitions), ColumnSpacing = ColumnStackSpacing, Margin = margin };
        var stacks = new StackPanel[widthUnits];
        for (var index = 0; index < widthUnits; index++)
        {
            var stack = new StackPanel { Spacing = ColumnStackSpacing };
            attachDrops(stack);
            stacks[index] = stack;
            host.Children.Add(stack.WithGridColumn(index));
        }
        // With no cards but a trailing ghost, the "No cards" line goes in the first stack and the
        // ghost still goes below.
        if (cards.Count == 0) stacks[0].Children.Add(CreateEmptyCardsLine(stage, emptyTrailing, emptyForeground));

        var controls = cards.Select(CreateCard).ToList();
        // Each card is measured at the inner column width with unbounded height to get its natural
        // height before it is placed.
        var measureOnlySize = new Size(ColumnStackInnerWidth, double.PositiveInfinity);
        var cardHeights = new double[controls.Count];
        for (var index = 0; index < controls.Count; index++)
        {
            controls[index].Measure(measureOnlySize);
            cardHeights[index] = controls[index].DesiredSize.Height;
        }

        // Cards go to stacks by a greedy shortest-stack rule, so their order reads across stacks
        // rather than down one stack.
        var assignedStacks = AssignCardsToStacks(cardHeights, widthUnits, ColumnStackSpacing);
        for (var index = 0; index < controls.Count; index++)
            stacks[assignedStacks[index]].Children.Add(controls[index]);
        // The ghost is placed after the cards, in whichever stack is shortest once the cards are
        // in.
        if (trailingGhost is not null) stacks[IndexOfShortestStack(stacks)].Children.Add(trailingGhost);

        return host;
    }

    private Control CreateEmptyCardsHost(StageDefinition stage, Thickness margin, Action<Control> attachDrops, Control? emptyTrailing, IBrush? emptyForeground)
    {
        var stack = new StackPanel { Spacing = ColumnStackSpacing, Margin = margin };
        attachDrops(stack);
        stack.Children.Add(CreateEmptyCardsLine(stage, emptyTrailing, emptyForeground));
        return stack;
    }

    private Control CreateEmptyCardsLine(StageDefinition stage, Control? emptyTrailing, IBrush? emptyForeground)
    {
        IBrush emptyInk = emptyForeground ?? ColumnInk(stage.BackgroundColor);
        var emptyLineStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        emptyLineStack.HorizontalAlignment = HorizontalAlignment.Center;
        emptyLineStack.Margin = new Thickness(0, 8, 0, 0);
        emptyLineStack.Children.Add(new TextBlock { Text = "No cards", Foreground = emptyInk, Opacity = 0.85, VerticalAlignment = VerticalAlignment.Center });
        if (emptyTrailing is not null) emptyLineStack.Children.Add(emptyTrailing);
        return emptyLineStack;
    }

    /// <summary>
    /// Stacks are re-measured at the inner column width. Because the comparison is strict, ties go
    /// to the lowest index.
    /// </summary>
    private static int IndexOfShortestStack(IReadOnlyList<StackPanel> stacks)
    {
        var minIndex = 0;
        var minHeight = double.PositiveInfinity;
        var measureOnlySize = new Size(ColumnStackInnerWidth, double.PositiveInfinity);
        for (var i = 0; i < stacks.Count; i++)
        {
            stacks[i].Measure(measureOnlySize);
            var h = stacks[i].DesiredSize.Height;
            if (h < minHeight)
            {
                minHeight = h;
                minIndex = i;
            }
        }

        return minIndex;
    }

    /// <summary>
    /// Outer width is an edge margin on each side, plus the inner width of each unit, plus one
    /// spacing gap between neighbouring units; for example, 2 units gives 2 margins, 2 inner widths
    /// and 1 gap.
    /// </summary>
    internal static double ResolveStageColumnPixelWidth(int widthUnits)
    {
        widthUnits = DodaluBoardRules.NormalizeStageWidth(widthUnits);
        return CardDocumentIconRestGlyph + widthUnits * ColumnStackInnerWidth + (widthUnits - 1) * ColumnStackSpacing + CardDocumentIconRestGlyph;
    }

    /// <summary>
    /// Returns the unit count from 1 to 3 whose pixel width is nearest. A strict comparison means
    /// an exact tie picks the smaller count.
    /// </summary>
    internal static int SnapStageWidthUnits(double pixelWidth)
    {
        var best = 1;
        var bestDelta = double.MaxValue;
        for (var units = 1; units <= 3; units++)
        {
            var delta = Math.Abs(ResolveStageColumnPixelWidth(units) - pixelWidth);
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = units;
            }
        }

        return best;
    }

    /// <summary>
    /// Adds the drag distance to the starting column's pixel width and snaps the result, so a drag
    /// changes the width only after it passes roughly halfway to the next size.
    /// </summary>
    internal static int PreviewStageWidthUnits(int startWidthUnits, double deltaPixels)
        => SnapStageWidthUnits(ResolveStageColumnPixelWidth(startWidthUnits) + deltaPixels);

    /// <summary>
    /// Each card goes to the stack that is currently shortest, with ties going to the lowest index.
    /// Spacing is added only when that stack already has height. Example with heights 100, 50, 30,
    /// two stacks and spacing 10: the first card goes to stack 0 (heights 100, 0), the second to
    /// stack 1 (100, 50), and the third to stack 1 (50+10+30=90), giving 0, 1, 1.
    /// </summary>
    internal static IReadOnlyList<int> AssignCardsToStacks(IReadOnlyList<double> cardHeights, int widthUnits, double stackSpacing = 10)
    {
        widthUnits = DodaluBoardRules.NormalizeStageWidth(widthUnits);
        if (cardHeights.Count == 0) return Array.Empty<int>();

        var stackHeights = new double[widthUnits];
        var result = new int[cardHeights.Count];
        for (var index = 0; index < cardHeights.Count; index++)
        {
            var targetIndex = 0;
            for (var stackIndex = 1; stackIndex < widthUnits; stackIndex++)
                if (stackHeights[stackIndex] < stackHeights[targetIndex])
                    targetIndex = stackIndex;

            result[index] = targetIndex;
            // Negative heights count as zero, and a stack holding only zero-height cards still
            // adds no spacing before its next card.
            var height = Math.Max(0, cardHeights[index]);
            stackHeights[targetIndex] += stackHeights[targetIndex] > 0 ? stackSpacing + height : height;
        }

        return result;
    }

    /// <summary>
    /// With equal unit heights the ties cycle through the stacks in order; for example, 5 cards on
    /// 3 stacks gives 0, 1, 2, 0, 1. A negative count yields an empty result.
    /// </summary>
    internal static IReadOnlyList<int> AssignCardsToStacks(int cardCount, int widthUnits)
       => AssignCardsToStacks(Enumerable.Repeat(1d, Math.Max(0, cardCount)).ToArray(), widthUnits);

    private int ResolveStageWidthUnits(StageDefinition stage)
    {
        // While this stage is being resized, the snapped preview width overrides its stored width,
        // so renders during the drag show the new size.
        if (_columnResizeStageId is not null && string.Equals(_columnResizeStageId, stage.Id, StringComparison.OrdinalIgnoreCase))
            return DodaluBoardRules.NormalizeStageWidth(_columnResizePreviewWidth);

        return DodaluBoardRules.NormalizeStageWidth(stage.Width);
    }

    private Control WrapColumnWithWidthResizeGrips(Control column, StageDefinition stage, double pixelWidth)
    {
        // The fixed-width panel lays the two grips over the column, pinned to its left and right
        // edges.
        var wrapper = new Panel
        {
            Width = pixelWidth,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        wrapper.Children.Add(column);
        wrapper.Children.Add(CreateColumnWidthResizeGrip(stage, isRightEdge: false));
        wrapper.Children.Add(CreateColumnWidthResizeGrip(stage, isRightEdge: true));
        return wrapper;
    }

    private Border CreateColumnWidthResizeGrip(StageDefinition stage, bool isRightEdge)
    {
        // The transparent background makes the thin strip hit-testable, and the high ZIndex keeps
        // it above the column content so it receives the press.
        var grip = new Border
        {
            Width = 8,
            Background = Brushes.Transparent,
            Cursor = ColumnResizeCursor,
            HorizontalAlignment = isRightEdge ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = 20,
        };
        ToolTip.SetTip(grip, "Drag to resize stage width");
        grip.PointerPressed += (_, args) =>
        {
            // Only a left-button press starts a resize.
            if (!args.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;
            BeginColumnWidthResize(stage, isRightEdge, args.GetPosition(_board).X);
            // Capturing the pointer on the view sends later move and release events to the view's
            // handlers even after the pointer leaves the narrow grip.
            args.Pointer.Capture(this);
            args.Handled = true;
        };
        return grip;
    }

    private void BeginColumnWidthResize(StageDefinition stage, bool isRightEdge, double startX)
    {
        _columnResizeStageId = stage.Id;
        _columnResizeRightEdge = isRightEdge;
        _columnResizeStartX = startX;
        // The start width is normalized so that preview math and the final comparison use the same
        // canonical value.
        _columnResizeStartWidth = DodaluBoardRules.NormalizeStageWidth(stage.Width);
        _columnResizePreviewWidth = _columnResizeStartWidth;
        Cursor = ColumnResizeCursor;
    }

    private void OnColumnWidthResizePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_columnResizeStageId is null) return;
        // Positions are read in board coordinates, the same space as the recorded start X.
        var deltaX = e.GetPosition(_board).X - _columnResizeStartX;
        // On the left grip, dragging leftward widens the column, so the delta's sign is flipped.
        if (!_columnResizeRightEdge) deltaX = -deltaX;
        var previewWidth = PreviewStageWidthUnits(_columnResizeStartWidth, deltaX);
        // The board is rebuilt only when the snapped unit count changes, not on every pixel of
        // movement.
        if (previewWidth == _columnResizePreviewWidth)
        {
            e.Handled = true;
            return;
        }

        _columnResizePreviewWidth = previewWidth;
        RenderBoard();
        // The cursor is set again after the rebuild so the resize cursor stays in place.
        Cursor = ColumnResizeCursor;
        e.Handled = true;
    }

    private void OnColumnWidthResizePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_columnResizeStageId is null) return;
        // Capture is released only if this view still holds it.
        if (ReferenceEquals(e.Pointer.Captured, this)) e.Pointer.Capture(null);
        FinishColumnWidthResize();
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture also ends the resize, so an interrupted drag does not leave the preview width
    /// active.
    /// </summary>
    private void OnColumnWidthResizePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        => FinishColumnWidthResize();

    private void FinishColumnWidthResize()
    {
        if (_columnResizeStageId is null) return;

        // The stage id is read before the resize field is cleared, because clearing it makes
        // ResolveStageWidthUnits fall back to the stored width.
        var stageId = _columnResizeStageId;
        var canonicalWidth = DodaluBoardRules.NormalizeStageWidth(_columnResizePreviewWidth);
        _columnResizeStageId = null;
        Cursor = Cursor.Default;

        // The stored width is looked up case-insensitively; a missing state or stage counts as
        // width 1.
        var originalWidth = DodaluBoardRules.NormalizeStageWidth(_state?.Stages.FirstOrDefault(stage => string.Equals(stage.Id, stageId, StringComparison.OrdinalIgnoreCase))?.Width ?? 1);

        // A changed width is reported as a request carrying the normalized value; an unchanged
        // width just re-renders to drop the preview state.
        if (canonicalWidth != originalWidth) ColumnWidthChangedRequested?.Invoke(this, new StageWidthChangedRequest(stageId, canonicalWidth));
        else RenderBoard();
    }

    internal static double CollapsedColumnPixelWidth => CollapsedColumnWidth;
}
