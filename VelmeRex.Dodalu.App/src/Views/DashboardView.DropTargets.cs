/*
 * Handles drag-and-drop and bulk actions on dashboard columns. It covers dropping live cards on
 * the archived column, working out where a dragged card lands within a stage, reordering columns,
 * and offering move-all and delete-visible actions. Drag handlers read the drag text and resolve
 * it against _state.Cards. They record the target in _cardDropStageId, _cardDropBucketId and
 * _cardDropBeforeCardId and position _cardDropIndicator. Completed gestures make no board changes
 * here but raise RemoveCardRequested, ReorderColumnsRequested, MoveVisibleCardsRequested or
 * DeleteVisibleCardsRequested for a listener to apply.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Markdig;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    /// <summary>
    /// Lets the target accept a dragged live card and raise RemoveCardRequested for it on drop. Any
    /// other payload gets the None effect.
    /// </summary>
    private void AttachArchivedColumnDropHandlers(Control target)
    {
        DragDrop.SetAllowDrop(target, true);
        target.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Runs before the payload check, so the ghost follows the pointer even over a refused
            // drag.
            MoveDragGhost(e.GetPosition(this));
            if (!TryGetLiveCardFromDataTransfer(e.DataTransfer, out var card) || card is null)
            {
                // Marking the event handled with None stops it from bubbling on, so the refusal is
                // final here.
                e.DragEffects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Dropping here places the card in no stage position, so any insertion line left from
            // a column is removed.
            ClearCardDropIndicator();
            e.DragEffects = DragDropEffects.Move;
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        target.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // The ghost is hidden on every drop, whether or not the payload resolves to a card.
            var found = TryGetLiveCardFromDataTransfer(e.DataTransfer, out var card);
            HideDragGhost();
            if (!found || card is null) return;
            RemoveCardRequested?.Invoke(this, card);
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    /// <summary>
    /// Works in two steps: the service extracts local drag text, then the prefix and id lookup
    /// runs. It returns false when either step fails, including for archived cards.
    /// </summary>
    private bool TryGetLiveCardFromDataTransfer(IDataTransfer? dataTransfer, out CardRecord? card)
    {
        card = null;
        var dragText = CardClipboardUiService.TryGetLocalCardDragText(dataTransfer);
        return dragText is not null && TryGetLiveCardFromDragPayload(dragText, out card);
    }

    /// <summary>
    /// All or nothing: every item's SourceId must match a non-archived card. Otherwise orderedIds
    /// is cleared and false is returned. For example, with items A and B where B is archived, the
    /// result is false with an empty list. On failure, primary may still hold A, so callers must
    /// check the return value.
    /// </summary>
    private bool TryResolveLocalCardsFromClipboard(
        CardClipboardPayload payload,
        out CardRecord? primary,
        out List<string> orderedIds)
    {
        primary = null;
        orderedIds = [];
        if (_state is null || payload.Items.Count == 0) return false;

        foreach (var item in payload.Items)
        {
            var live = _state.Cards.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, item.SourceId, StringComparison.OrdinalIgnoreCase) &&
                !candidate.IsArchived);
            if (live is null)
            {
                orderedIds.Clear();
                return false;
            }

            // Keeps payload order and stores the live card's own Id casing rather than the item's.
            orderedIds.Add(live.Id);
            primary ??= live;
        }

        // Items is non-empty and each pass either returns or sets primary, so reaching here means
        // true.
        return primary is not null;
    }

    private static bool ClipboardPayloadContainsBucket(IDataTransfer? dataTransfer)
        => ClipboardPayloadContainsBucket(CardClipboardUiService.TryReadFromDataTransfer(dataTransfer));

    /// <summary>
    /// A null payload gives false. Kind is compared case-insensitively.
    /// </summary>
    private static bool ClipboardPayloadContainsBucket(CardClipboardPayload? payload)
    {
        return payload is not null &&
               payload.Items.Any(item => string.Equals(item.Kind, "bucket", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The payload is CardDragPrefix followed by a card id, so the prefix plus "c42" yields "c42".
    /// An archived match is still assigned to card, but false is returned.
    /// </summary>
    private bool TryGetLiveCardFromDragPayload(string payload, out CardRecord? card)
    {
        card = null;
        if (_state is null || !payload.StartsWith(CardDragPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var cardId = payload[CardDragPrefix.Length..];
        card = _state.Cards.FirstOrDefault(candidate => string.Equals(candidate.Id, cardId, StringComparison.OrdinalIgnoreCase));
        return card is not null && !card.IsArchived;
    }

    /// <summary>
    /// Sets the stage, bucket and before-card drop fields for the current pointer position. The
    /// outcome is one of four: top of stage, nesting into a bucket, insertion above or below a
    /// card, or no card target.
    /// </summary>
    private void UpdateCardDropTarget(string stageId, DragEventArgs e)
    {
        if (_state is null)
        {
            ClearCardDropIndicator();
            return;
        }

        // Resetting the bucket on every call keeps a bucket hovered earlier from surviving as the
        // target.
        _cardDropStageId = stageId;
        _cardDropBucketId = null;

        // Over the header, or over a collapsed stage with no cards to aim at, the drop goes to the
        // top.
        if (IsOverColumnHeader(e.Source as Visual) || IsStageCollapsed(stageId))
        {
            ApplyInsertAtTopOfStage(stageId);
            return;
        }

        // When the pointer is in a gap between cards, the nearest card in the panel is used
        // instead.
        var targetBorder = FindCardBorder(e.Source as Visual) ?? FindNearestCardBorder(e.Source as Visual, e);
        if (targetBorder?.Tag is string targetCardId && !string.IsNullOrWhiteSpace(targetCardId))
        {
            var targetCard = _state.Cards.FirstOrDefault(candidate => string.Equals(candidate.Id, targetCardId, StringComparison.OrdinalIgnoreCase));
            // Nesting applies only when the dragged card is live, is not itself a bucket, and is
            // not the bucket under the pointer. Otherwise the bucket is treated like any card for
            // placement above or below it.
            if (targetCard is not null && DodaluBoardRules.IsBucket(targetCard))
            {
                if (TryGetLiveCardFromDataTransfer(e.DataTransfer, out var draggedCard) &&
                    draggedCard is not null &&
                    !DodaluBoardRules.IsBucket(draggedCard) &&
                    !string.Equals(draggedCard.Id, targetCard.Id, StringComparison.OrdinalIgnoreCase))
                {
                    _cardDropBucketId = targetCard.Id;
                    _cardDropBeforeCardId = null;
                    _cardDropIndicator.IsVisible = false;
                    return;
                }
            }

            // For a card 80 high, pointer Y 30 inserts before it, while Y 50 inserts before the
            // card that follows it.
            if (e.GetPosition(targetBorder).Y < targetBorder.Bounds.Height / 2d)
            {
                _cardDropBeforeCardId = targetCardId;
                ShowCardDropIndicator(targetBorder, insertAbove: true);
                return;
            }

            _cardDropBeforeCardId = DodaluBoardRules.FindNextCardIdInStage(_state, stageId, targetCardId);
            ShowCardDropIndicator(targetBorder, insertAbove: false);
            return;
        }

        // With no card under the pointer, _cardDropStageId stays set but no before-card is chosen.
        _cardDropBeforeCardId = null;
        _cardDropIndicator.IsVisible = false;
    }

    /// <summary>
    /// The before-card id is kept even when its border is not in the visual tree; only the
    /// indicator is hidden then.
    /// </summary>
    private void ApplyInsertAtTopOfStage(string stageId)
    {
        _cardDropBeforeCardId = FindFirstCardIdInStage(stageId);
        if (_cardDropBeforeCardId is not null)
        {
            var border = FindCardBorderById(_cardDropBeforeCardId);
            if (border is not null)
            {
                ShowCardDropIndicator(border, insertAbove: true);
                return;
            }
        }

        _cardDropIndicator.IsVisible = false;
    }

    /// <summary>
    /// Orders cards by Index, then Title, then Id, and returns null for an empty stage. It does not
    /// apply FilterStageCards, unlike GetVisibleCardIds.
    /// </summary>
    private string? FindFirstCardIdInStage(string stageId)
    {
        if (_state is null) return null;
        return _state.Cards.Where(card => !card.IsArchived && string.Equals(card.StageId, stageId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(card => card.Index)
            .ThenBy(card => card.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(card => card.Id, StringComparer.OrdinalIgnoreCase)
            .Select(card => card.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Walks from the source up through its visual ancestors looking for the header class.
    /// </summary>
    private static bool IsOverColumnHeader(Visual? source)
    {
        for (Visual? visual = source; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual?.Classes?.Contains("dodalu-column-header") == true)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Searches every visual descendant of this view, so only cards that currently have a rendered
    /// border are found.
    /// </summary>
    private Border? FindCardBorderById(string cardId)
    {
        if (string.IsNullOrWhiteSpace(cardId)) return null;
        return this.GetVisualDescendants()
            .OfType<Border>()
            .FirstOrDefault(border =>
                border.Classes.Contains("dodalu-card") &&
                border.Tag is string cardTag &&
                string.Equals(cardTag, cardId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the closest card border among the source and its ancestors. A card border with a
    /// blank Tag is skipped and the walk continues upward.
    /// </summary>
    private static Border? FindCardBorder(Visual? source)
    {
        for (Visual? visual = source; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is Border { Classes: { } classes } border && classes.Contains("dodalu-card"))
            {
                var cardId = border.Tag as string;
                if (!string.IsNullOrWhiteSpace(cardId)) return border;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the panel's children in order. With cards spanning 0–50 and 60–110, Y 55 returns the
    /// second card because it lies above that card's top. Y 200 falls past every card and returns
    /// the last one.
    /// </summary>
    private static Border? FindNearestCardBorder(Visual? source, DragEventArgs e)
    {
        var stackPanel = source as StackPanel ?? source?.FindAncestorOfType<StackPanel>();
        if (stackPanel is null) return null;

        var pos = e.GetPosition(stackPanel);
        Border? nearest = null;
        foreach (var child in stackPanel.Children)
        {
            if (child is not Border { Classes: { } classes } border || !classes.Contains("dodalu-card")) continue;
            if (border.Tag is not string) continue;

            if (pos.Y < border.Bounds.Top) return border;
            if (pos.Y <= border.Bounds.Bottom) return border;
            nearest = border;
        }

        return nearest;
    }

    /// <summary>
    /// Makes the target accept column drags and, on drop, computes a new stage order.
    /// </summary>
    private void AttachColumnDropHandlers(Control target, string targetStageId)
    {
        DragDrop.SetAllowDrop(target, true);
        target.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            MoveDragGhost(e.GetPosition(this));
            var payload = e.DataTransfer?.TryGetText();
            // Non-column payloads are left unhandled with their effect untouched, so other
            // handlers up the route can take them.
            if (payload?.StartsWith(ColumnDragPrefix, StringComparison.OrdinalIgnoreCase) == true)
            {
                e.DragEffects = DragDropEffects.Move;
                e.Handled = true;
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        target.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            HideDragGhost();
            if (_state is null) return;
            var payload = e.DataTransfer?.TryGetText();
            if (payload is null || !payload.StartsWith(ColumnDragPrefix, StringComparison.OrdinalIgnoreCase)) return;
            var sourceId = payload[ColumnDragPrefix.Length..];
            if (string.Equals(sourceId, targetStageId, StringComparison.OrdinalIgnoreCase)) return;

            var orderedStages = _state.Stages.OrderBy(stage => stage.Index).ToList();
            var source = orderedStages.FirstOrDefault(stage => string.Equals(stage.Id, sourceId, StringComparison.OrdinalIgnoreCase));
            var targetIndex = orderedStages.FindIndex(stage => string.Equals(stage.Id, targetStageId, StringComparison.OrdinalIgnoreCase));
            if (source is null || targetIndex < 0) return;

            // Removing the source and inserting at the target's original index gives this result.
            // For A,B,C,D, dragging A onto C yields B,C,A,D, and dragging D onto B yields A,D,B,C.
            orderedStages.RemoveAll(stage => string.Equals(stage.Id, sourceId, StringComparison.OrdinalIgnoreCase));
            orderedStages.Insert(Math.Min(targetIndex, orderedStages.Count), source);

            // Rebuilds each stage as a new object with Index 10, 20, 30 and so on, copying only
            // Id, Title, BackgroundColor and Width.
            for (var index = 0; index < orderedStages.Count; index++)
            {
                orderedStages[index] = new StageDefinition
                {
                    Id = orderedStages[index].Id,
                    Title = orderedStages[index].Title,
                    Index = (index + 1) * 10,
                    BackgroundColor = orderedStages[index].BackgroundColor,
                    Width = orderedStages[index].Width
                };
            }

            ReorderColumnsRequested?.Invoke(this, orderedStages);
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    /// <summary>
    /// Shows a flyout with one button per other stage. Clicking a button requests moving this
    /// stage's visible cards there.
    /// </summary>
    private void ShowMoveAllFlyout(Control launcher, string sourceStageId)
    {
        // The visible ids are captured when the flyout opens, and every click sends that snapshot.
        var visibleIds = GetVisibleCardIds(sourceStageId);
        if (visibleIds.Count == 0) return;
        var targetStages = GetMoveAllTargetStages(sourceStageId);
        if (targetStages.Count == 0) return;

        var menu = new StackPanel { Spacing = 2, MinWidth = 160, Margin = new Thickness(6) };
        // Declared before the loop so the click handlers can hide the flyout once it is assigned
        // below.
        Flyout? flyout = null;
        foreach (var stage in targetStages)
        {
            var targetStage = stage;
            var item = new Button
            {
                Content = StageComboHelper.CreateStageChip(targetStage),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            item.Click += (_, args) =>
            {
                flyout?.Hide();
                MoveVisibleCardsRequested?.Invoke(this, new MoveVisibleCardsRequest(sourceStageId, targetStage.Id, visibleIds));
                args.Handled = true;
            };
            menu.Children.Add(item);
        }

        flyout = new Flyout { Content = menu, Placement = PlacementMode.BottomEdgeAlignedRight };
        // A button launcher keeps the flyout attached as its own Flyout.
        if (launcher is Button moveAllButton)
        {
            moveAllButton.Flyout = flyout;
        }

        flyout.ShowAt(launcher);
    }

    /// <summary>
    /// Gives the id list used for range selection. For a child of a bucket it is the bucket's
    /// sorted active children; otherwise it is the visible cards of the card's stage.
    /// </summary>
    private IReadOnlyList<string> SiblingIdsForRange(CardRecord card)
    {
        if (_state is null) return [];
        var parent = card.Parent;
        if (parent is not null && string.Equals(parent.Type, "bucket", StringComparison.OrdinalIgnoreCase))
        {
            var siblings = DodaluBoardRules.ActiveChildren(_state, parent.Id);
            return SortStageCards(siblings).Select(item => item.Id).ToList();
        }

        return GetVisibleCardIds(card.StageId);
    }

    /// <summary>
    /// Visible cards are the non-archived cards of the stage, sorted by SortStageCards and then
    /// narrowed by FilterStageCards.
    /// </summary>
    private IReadOnlyList<string> GetVisibleCardIds(string stageId)
    {
        if (_state is null) return [];
        var sorted = SortStageCards(_state.Cards.Where(card => !card.IsArchived && string.Equals(card.StageId, stageId, StringComparison.OrdinalIgnoreCase)));
        return FilterStageCards(stageId, sorted).Select(card => card.Id).ToList();
    }

    private IReadOnlyList<StageDefinition> GetMoveAllTargetStages(string sourceStageId)
    {
        if (_state is null) return [];
        return _state.Stages.OrderBy(stage => stage.Index).Where(stage => !string.Equals(stage.Id, sourceStageId, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Nothing is raised when the stage shows no cards. The launcher is passed along with the
    /// request.
    /// </summary>
    private void RequestDeleteVisibleCards(StageDefinition stage, Control launcher)
    {
        var visibleIds = GetVisibleCardIds(stage.Id);
        if (visibleIds.Count == 0) return;
        DeleteVisibleCardsRequested?.Invoke(this, new DeleteVisibleCardsRequest(stage.Id, stage.Title, visibleIds, launcher));
    }
}
