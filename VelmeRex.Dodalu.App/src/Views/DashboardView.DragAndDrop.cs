/*
 * Handles dragging cards on the dashboard: it draws the insertion line, builds drag payloads,
 * follows drags started in another app instance and turns drops on the board, stage columns and
 * bucket containers into events. Drops become CardStageMoveRequested when the cards are local,
 * CardClipboardDropRequested when a clipboard payload must be pasted, and CardFilesDropped when
 * files land on a tagged card. The drop handlers share _cardDropBeforeCardId, _cardDropStageId and
 * _cardDropBucketId: UpdateCardDropTarget or UpdateParentDropTarget must run first in each
 * handler, and the fields are read right after. PollForeignCardDrag keeps the drag ghost in step
 * with the screen cursor on each call and claims a released foreign drag. Bucket cards are refused
 * whenever the drop destination is a bucket.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalOculus;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    /// <summary>
    /// Places the insertion line in _dragGhostLayer coordinates, either just above the control's
    /// top edge or on its bottom edge. For example, with the top-left at Y=100 and a height of 40,
    /// inserting above puts the line at 98 and inserting below puts it at 139. The line is at least
    /// 40 wide. Any exception hides the line so a stale marker is not left behind.
    /// </summary>
    private void ShowCardDropIndicator(Control relativeTo, bool insertAbove)
    {
        try
        {
            var topLeft = relativeTo.TranslatePoint(new Point(0, 0), _dragGhostLayer);
            // The result is null when the two visuals cannot be related; the indicator is then
            // left exactly as it was.
            if (topLeft == null)
                return;

            var y = insertAbove
                ? topLeft.Value.Y - 2
                : topLeft.Value.Y + relativeTo.Bounds.Height - 1;

            Canvas.SetLeft(_cardDropIndicator, topLeft.Value.X);
            Canvas.SetTop(_cardDropIndicator, y);
            _cardDropIndicator.Width = Math.Max(40, relativeTo.Bounds.Width);
            _cardDropIndicator.IsVisible = true;
        }
        catch
        {
            _cardDropIndicator.IsVisible = false;
        }
    }

    /// <summary>
    /// Returns the data for a drag together with the clipboard payload it carries. Card drags with
    /// a known project root get a full card payload packed beside the original text. Any other
    /// drag, and any drag whose payload build fails, carries only the text, and the returned
    /// payload is then null.
    /// </summary>
    private async Task<(DataTransfer Data, CardClipboardPayload? Payload)> BuildDragDataTransferAsync(string payload)
    {
        var data = new DataTransfer();
        if (!payload.StartsWith(CardDragPrefix, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(_projectRoot))
        {
            data.Add(DataTransferItem.CreateText(payload));
            return (data, null);
        }

        // For example, a payload made of CardDragPrefix followed by "abc" gives the primary card
        // id "abc".
        var primaryCardId = payload[CardDragPrefix.Length..];
        // This list can hold more than one id. The same list feeds the payload, so a multi-card
        // drag carries every card in the list.
        var orderedIds = GetDragMoveOrderedCardIds(primaryCardId);
        try
        {
            var clipboard = await _cardClipboardUi.Operations.BuildPayloadAsync(
                _projectRoot,
                orderedIds,
                "copy");
            CardClipboardUiService.PackPayload(data, clipboard, payload);
            return (data, clipboard);
        }
        catch
        {
            // The fallback keeps the drag usable as a plain text drag even when the card payload
            // cannot be built.
            data.Add(DataTransferItem.CreateText(payload));
            return (data, null);
        }
    }

    /// <summary>
    /// Runs detached from the drop. EndIfOwned only ends the shared session when this instance owns
    /// it, and any exception is swallowed so the delayed cleanup cannot surface an error.
    /// </summary>
    private static async Task ClearOwnedDragSessionSoonAsync()
    {
        try
        {
            // Keep the session alive long enough for other instances' TopLevel drag_over
            // to observe it even after an in-app drop completes.
            await Task.Delay(2500);
            CardCrossInstanceDragBridge.EndIfOwned();
        }
        catch { }
    }

    /// <summary>
    /// The own-drag update runs first. UpdateForeignDragGhost returns at once while an own drag is
    /// active, so only one of the two updates moves the ghost on any call.
    /// </summary>
    private void PollForeignCardDrag()
    {
        UpdateOwnDragGhostForPointer();
        UpdateForeignDragGhost();
    }

    /// <summary>
    /// In-process drags stay visible while this app's top-level still contains the cursor.
    /// </summary>
    private void UpdateOwnDragGhostForPointer()
    {
        // There is nothing to place when no drag from this instance is active or its ghost image
        // was never set.
        if (!_ownCardDragActive || _dragGhostImage.Source is null)
            return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            // Each failed step below only suppresses the visual. The drag state and image stay, so
            // the ghost comes back on a later call once the pointer is over this window again.
            SuppressDragGhostVisual();
            return;
        }

        if (!ScreenMouse.IsPointerOverTopLevel(topLevel))
        {
            SuppressDragGhostVisual();
            return;
        }

        if (!ScreenMouse.TryGetPosition(out var cursor))
        {
            SuppressDragGhostVisual();
            return;
        }

        // The cursor position is in screen pixels and has to be mapped into this view's
        // coordinates before the ghost can be placed.
        if (!TryMapScreenToDashboard(topLevel, cursor, out var local))
        {
            SuppressDragGhostVisual();
            return;
        }

        RevealDragGhostAt(local);
    }

    /// <summary>
    /// Follows a drag owned by another instance. While the drag is in flight, the ghost is shown
    /// whenever the pointer is over this window. Once the drag is released over this window, the
    /// drop is claimed and raised as a paste request at the release point.
    /// </summary>
    private void UpdateForeignDragGhost()
    {
        if (_ownCardDragActive)
            return;

        // Without board state, or while the board is being edited, foreign drops are not accepted
        // and any foreign ghost is removed.
        if (_state is null || _isBoardEditing)
        {
            HideForeignDragChrome();
            return;
        }

        // A session without a readable payload is treated like no session, so leftover chrome is
        // cleared.
        if (!CardCrossInstanceDragBridge.TryGetForeignSession(out var clipboard, out var session)
            || clipboard is null)
        {
            HideForeignDragChrome();
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            HideForeignDragChrome();
            return;
        }

        var pointerOverThisWindow = ScreenMouse.IsPointerOverTopLevel(topLevel);
        // A drag that is still in flight and is over this window gets its ghost image loaded, or
        // reused, and moved to the mapped pointer position.
        if (!session.Released && pointerOverThisWindow
            && ScreenMouse.TryGetPosition(out var screen)
            && TryMapScreenToDashboard(topLevel, screen, out var local))
        {
            EnsureForeignGhostImage(session.GhostPngPath, clipboard);
            RevealDragGhostAt(local);
        }
        else if (!session.Released)
        {
            // A drag that is in flight but outside this window only hides the visual, so the ghost
            // reappears when the pointer comes back.
            SuppressDragGhostVisual();
        }

        // A released foreign drag is claimed only while the pointer is over this window.
        if (!session.Released || !pointerOverThisWindow)
        {
            // A drag released outside this window is left for whichever window the pointer is
            // over; this window just clears its own chrome.
            if (session.Released)
                HideForeignDragChrome();
            return;
        }

        // The claim returns the dropped payload and the screen position at release. If the claim
        // fails or the payload is null, there is nothing to paste.
        if (!CardCrossInstanceDragBridge.TryClaimReleased(out var dropped, out var cursor)
            || dropped is null)
            return;

        HideForeignDragChrome();

        // The release point is hit-tested when it maps into this view. If it cannot be mapped, or
        // resolving it throws, the default paste target is used instead, so a claimed drop is
        // never lost.
        CardClipboardPasteTarget target;
        try
        {
            if (TryMapScreenToDashboard(topLevel, cursor, out var localDrop))
                target = ResolveDropTargetAt(localDrop);
            else
                target = ResolvePasteTarget(false, false);
        }
        catch
        {
            target = ResolvePasteTarget(false, false);
        }

        CardClipboardDropRequested?.Invoke(this, new CardClipboardDropRequest(dropped, target.Parent, target.BeforeCardId, this));
    }

    /// <summary>
    /// Caches the ghost by its PNG path. A null path uses an empty key, so repeated calls with the
    /// same path keep the current image while it is set, and a different path reloads it.
    /// </summary>
    private void EnsureForeignGhostImage(string? ghostPngPath, CardClipboardPayload payload)
    {
        var key = ghostPngPath ?? string.Empty;
        if (string.Equals(_foreignGhostPathLoaded, key, StringComparison.Ordinal)
            && _dragGhostImage.Source is not null)
        {
            return;
        }

        _foreignGhostPathLoaded = key;
        // The old image is detached from the control before it is disposed, so the control never
        // shows a disposed bitmap.
        var prev = _dragGhostImage.Source;
        _dragGhostImage.Source = null;
        if (prev is IDisposable disposable)
        {
            try { disposable.Dispose(); } catch { }
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(ghostPngPath) && File.Exists(ghostPngPath))
            {
                // The ghost host takes the bitmap's size, so the ghost appears at the size of the
                // image the source instance wrote.
                var bmp = new Bitmap(ghostPngPath);
                _dragGhostImage.Source = bmp;
                _dragGhostHost.Width = bmp.Size.Width;
                _dragGhostHost.Height = bmp.Size.Height;
                return;
            }
        }
        catch { }

        // Reached when the path is blank, the file does not exist or loading it throws. If
        // rendering also fails, the image stays empty.
        _dragGhostImage.Source = RenderSyntheticCardGhost(payload);
    }

    /// <summary>
    /// Fallback ghost when the source instance's PNG is not readable from this process.
    /// </summary>
    private Bitmap? RenderSyntheticCardGhost(CardClipboardPayload payload)
    {
        // The title is the first item's title, or "Card" when there is none. With more than one
        // item it becomes a count instead, for example "3 cards".
        try
        {
            var title = payload.Items.FirstOrDefault()?.Title ?? "Card";
            if (payload.Items.Count > 1)
                title = $"{payload.Items.Count} cards";

            var border = new Border
            {
                Width = 220,
                MinHeight = 56,
                Padding = new Thickness(12, 10),
                Background = new SolidColorBrush(Color.Parse("#F5F7FA")),
                BorderBrush = new SolidColorBrush(Color.Parse("#CBD5E1")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = new TextBlock
                {
                    Text = title,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = CardSummaryFontSize,
                    Foreground = new SolidColorBrush(Color.Parse("#0F172A")),
                },
            };
            // The border is not part of any visual tree, so it must be measured and arranged here.
            // Without that its Bounds would stay empty and the bitmap would fall to the 1×1
            // minimum.
            border.Measure(new Size(220, 200));
            border.Arrange(new Rect(border.DesiredSize));
            // The pixel size is the rounded-up bounds, with a minimum of 1. For example, bounds of
            // 220 × 57.3 give a bitmap of 220 × 58.
            var bmp = new RenderTargetBitmap(new PixelSize(
                Math.Max(1, (int)Math.Ceiling(border.Bounds.Width)),
                Math.Max(1, (int)Math.Ceiling(border.Bounds.Height))));
            bmp.Render(border);
            _dragGhostHost.Width = border.Bounds.Width;
            _dragGhostHost.Height = border.Bounds.Height;
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    private void HideForeignDragChrome()
    {
        // Never hide the local drag ghost while a cross-window drag is ours.
        if (_ownCardDragActive)
            return;
        HideDragGhost();
    }

    /// <summary>
    /// Converts a screen pixel point to this view's coordinates in two steps: first to the top
    /// level's client area, then down to this view. It returns false, with local set to default,
    /// when the translation is null or throws.
    /// </summary>
    private bool TryMapScreenToDashboard(TopLevel topLevel, PixelPoint screen, out Point local)
    {
        local = default;
        try
        {
            var clientPoint = topLevel.PointToClient(screen);
            var translated = topLevel.TranslatePoint(clientPoint, this);
            if (translated is null)
                return false;
            local = translated.Value;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Chooses the drop target in priority order: a tagged paste target under the point, then the
    /// open bucket with no insertion card, then the default paste target. The default is also used
    /// when there is no board state.
    /// </summary>
    public CardClipboardPasteTarget ResolveDropTargetAt(Point point)
    {
        if (_state is null)
            return ResolvePasteTarget(false, false);

        if (TryHitTaggedPasteTarget(point, out var hitTarget))
            return hitTarget;

        if (!string.IsNullOrWhiteSpace(_openBucketId))
        {
            return new CardClipboardPasteTarget
            {
                Parent = CardParent.ForBucket(_openBucketId),
            };
        }

        return ResolvePasteTarget(false, false);
    }

    /// <summary>
    /// The ghost follows the pointer across the whole board. Column drags are accepted as moves.
    /// Card drags, whether local text or a clipboard payload, may be copied or moved. Any other
    /// data is left unhandled and its effects are unchanged.
    /// </summary>
    private void OnBoardDragOver(object? sender, DragEventArgs e)
    {
        MoveDragGhost(e.GetPosition(this));

        var columnPayload = e.DataTransfer?.TryGetText();
        if (!string.IsNullOrWhiteSpace(columnPayload)
            && columnPayload.StartsWith(ColumnDragPrefix, StringComparison.OrdinalIgnoreCase))
        {
            e.DragEffects = DragDropEffects.Move;
            e.Handled = true;
            return;
        }

        if (CardClipboardUiService.TryGetLocalCardDragText(e.DataTransfer) is not null
            || CardClipboardUiService.CanAcceptCardClipboardDrag(e.DataTransfer))
        {
            e.DragEffects = DragDropEffects.Copy | DragDropEffects.Move;
            e.Handled = true;
        }
    }

    private void OnBoardDragLeave(object? sender, DragEventArgs e)
    {
        // Canvas drag-leave fires while crossing between child columns — do not hide the
        // cross-window preview here. The preview follows the cursor via DragOver and is
        // torn down on drop/cancel.
    }

    private void OnBoardDrop(object? sender, DragEventArgs e)
    {
        // A drop already handled by a column or card handler, or one that arrives with no state or
        // during editing, only tears down the ghost.
        if (e.Handled || _state is null || _isBoardEditing)
        {
            HideDragGhost();
            return;
        }

        // A live card drag from this instance is not acted on here.
        if (TryGetLiveCardFromDataTransfer(e.DataTransfer, out var dragged))
            return;

        var clipboard = CardClipboardUiService.TryReadFromDataTransfer(e.DataTransfer);
        HideDragGhost();
        if (clipboard is null)
            return;

        // Clipboard drops on open board space resolve their target from the drop position, in the
        // same way as a claimed foreign drop.
        var target = ResolveDropTargetAt(e.GetPosition(this));
        CardClipboardDropRequested?.Invoke(
            this,
            new CardClipboardDropRequest(clipboard, target.Parent, target.BeforeCardId, this));
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// Wires a stage column or card control. Direct plus Bubble routing lets these handlers see
    /// drags over the control's children as well. During a drag, a file drop onto a card takes
    /// priority, then a live card (move), then a clipboard payload (copy). Anything else is refused
    /// with None.
    /// </summary>
    private void AttachCardDropHandlers(Control target, string stageId)
    {
        DragDrop.SetAllowDrop(target, true);
        target.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            MoveDragGhost(e.GetPosition(this));
            if (TryGetAttachmentDropCardId(target, e.DataTransfer, out var _))
            {
                e.DragEffects = DragDropEffects.Copy;
                e.Handled = true;
                return;
            }

            if (TryGetLiveCardFromDataTransfer(e.DataTransfer, out var dragged) && dragged is not null)
            {
                e.DragEffects = DragDropEffects.Move;
                // Refreshes the insertion point for this stage from the pointer, so the indicator
                // tracks the drag.
                UpdateCardDropTarget(stageId, e);
                e.Handled = true;
                return;
            }

            if (CardClipboardUiService.CanAcceptCardClipboardDrag(e.DataTransfer))
            {
                e.DragEffects = DragDropEffects.Copy;
                UpdateCardDropTarget(stageId, e);
                e.Handled = true;
                return;
            }

            e.DragEffects = DragDropEffects.None;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The drop checks, in order, a clipboard payload, then files for a card, then a live card.
        // Whichever matches first wins.
        target.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (_state is null)
            {
                HideDragGhost();
                return;
            }

            var clipboard = CardClipboardUiService.TryReadFromDataTransfer(e.DataTransfer);
            if (clipboard is not null)
            {
                UpdateCardDropTarget(stageId, e);
                // The insertion fields are read right after UpdateCardDropTarget. When no stage
                // was recorded, the stage falls back to this control's stageId.
                var beforeCardId = _cardDropBeforeCardId;
                var dropStageId = _cardDropStageId ?? stageId;
                var dropBucketId = _cardDropBucketId;
                HideDragGhost();
                // A payload from the same project whose cards resolve locally is turned into a
                // move of the existing cards rather than a pasted copy.
                if (!string.IsNullOrWhiteSpace(_projectRoot) && clipboard.IsSameProject(_projectRoot)
                    && TryResolveLocalCardsFromClipboard(clipboard, out var localCard, out var localOrderedIds)
                    && localCard is not null)
                {
                    // A bucket cannot be placed inside a bucket. If any moved card is a bucket and
                    // the destination is a bucket, the drop is consumed and nothing happens.
                    if (dropBucketId is not null
                        && localOrderedIds.Any(id =>
                            _state.Cards.Any(candidate =>
                                string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase)
                                && DodaluBoardRules.IsBucket(candidate))))
                    {
                        e.Handled = true;
                        return;
                    }

                    // The ordered id list is only passed when more than one card moves; a single
                    // move carries just localCard.
                    MoveCardStageRequested?.Invoke(
                        this,
                        new CardStageMoveRequest(
                            localCard,
                            dropStageId,
                            beforeCardId,
                            InsertAtPosition: true,
                            localOrderedIds.Count > 1 ? localOrderedIds : null,
                            TargetBucketId: dropBucketId));
                    e.Handled = true;
                    return;
                }

                // A payload that cannot be resolved to local cards is pasted into the recorded
                // bucket if there is one, otherwise into the stage.
                var dropParent = !string.IsNullOrWhiteSpace(dropBucketId)
                    ? CardParent.ForBucket(dropBucketId)
                    : CardParent.ForStage(dropStageId);
                CardClipboardDropRequested?.Invoke(this, new CardClipboardDropRequest(clipboard, dropParent, beforeCardId, target));
                e.DragEffects = DragDropEffects.Copy;
                e.Handled = true;
                return;
            }

            // A file drop onto a card is marked handled even when no paths were extracted, so no
            // other handler acts on it.
            if (TryGetAttachmentDropCardId(target, e.DataTransfer, out var attachCardId))
            {
                HideDragGhost();
                var attachPaths = AttachmentInputPaths.FromDataTransfer(e.DataTransfer);
                if (attachPaths.Count > 0)
                {
                    e.DragEffects = DragDropEffects.Copy;
                    CardFilesDropped?.Invoke(this, new CardFilesDropRequest(attachCardId, attachPaths));
                }

                e.Handled = true;
                return;
            }

            // Live card drags fall through to here. The insertion point is recomputed from the
            // drop position before the move is raised.
            UpdateCardDropTarget(stageId, e);
            var liveBeforeCardId = _cardDropBeforeCardId;
            var stageRoot = _cardDropStageId ?? stageId;
            var bucketRoot = _cardDropBucketId;
            if (TryGetLiveCardFromDataTransfer(e.DataTransfer, out var dropped) && dropped is not null)
            {
                var orderedIds = GetDragMoveOrderedCardIds(dropped.Id);
                HideDragGhost();
                if (bucketRoot is not null)
                {
                    if (orderedIds.Any(id => _state.Cards.Any(c =>
                            string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)
                            && DodaluBoardRules.IsBucket(c))))
                    {
                        e.Handled = true;
                        return;
                    }
                }

                MoveCardStageRequested?.Invoke(
                    this,
                    new CardStageMoveRequest(
                        dropped,
                        stageRoot,
                        liveBeforeCardId,
                        InsertAtPosition: true,
                        orderedIds.Count > 1 ? orderedIds : null,
                        TargetBucketId: bucketRoot));
                e.Handled = true;
                return;
            }

            // The data matched nothing, so only the ghost is removed.
            HideDragGhost();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Succeeds when the control's Tag is the id of an existing non-bucket card (compared ignoring
    /// case) and the data carries attachment paths or the file format. On failure cardId is empty.
    /// </summary>
    private bool TryGetAttachmentDropCardId(Control target, IDataTransfer? dataTransfer, out string cardId)
    {
        cardId = "";
        if (_state is null || target.Tag is not string candidateId || string.IsNullOrWhiteSpace(candidateId))
            return false;

        var card = _state.Cards.FirstOrDefault(c =>
            string.Equals(c.Id, candidateId, StringComparison.OrdinalIgnoreCase));
        if (card is null || DodaluBoardRules.IsBucket(card))
            return false;

        // The file format alone is enough to accept the drop. The drop handler then raises
        // CardFilesDropped only when paths were actually extracted.
        if (AttachmentInputPaths.FromDataTransfer(dataTransfer).Count > 0
            || dataTransfer?.Contains(DataFormat.File) == true)
        {
            cardId = candidateId;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Wires a bucket container in the same way as a stage. Here bucket cards are refused already
    /// during drag-over, and every move targets the bucket with an empty stage.
    /// </summary>
    private void AttachParentDropHandlers(Control target, CardParent parent)
    {
        DragDrop.SetAllowDrop(target, true);
        target.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            MoveDragGhost(e.GetPosition(this));
            if (TryGetAttachmentDropCardId(target, e.DataTransfer, out var _))
            {
                e.DragEffects = DragDropEffects.Copy;
                e.Handled = true;
                return;
            }

            if (TryGetLiveCardFromDataTransfer(e.DataTransfer, out var dragged) && dragged is not null
                && !DodaluBoardRules.IsBucket(dragged))
            {
                e.DragEffects = DragDropEffects.Move;
                UpdateParentDropTarget(parent, e);
                e.Handled = true;
                return;
            }

            if (CardClipboardUiService.CanAcceptCardClipboardDrag(e.DataTransfer)
                && !ClipboardPayloadContainsBucket(e.DataTransfer))
            {
                e.DragEffects = DragDropEffects.Copy;
                UpdateParentDropTarget(parent, e);
                e.Handled = true;
                return;
            }

            e.DragEffects = DragDropEffects.None;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        target.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (_state is null)
            {
                HideDragGhost();
                return;
            }

            var clipboard = CardClipboardUiService.TryReadFromDataTransfer(e.DataTransfer);
            // A payload that contains a bucket skips the paste branch and falls through to the
            // file and live card checks.
            if (clipboard is not null && !ClipboardPayloadContainsBucket(clipboard))
            {
                UpdateParentDropTarget(parent, e);
                var beforeCardId = _cardDropBeforeCardId;
                HideDragGhost();
                if (!string.IsNullOrWhiteSpace(_projectRoot) && clipboard.IsSameProject(_projectRoot)
                    && TryResolveLocalCardsFromClipboard(clipboard, out var localCard, out var localOrderedIds)
                    && localCard is not null)
                {
                    // The drag-over check is repeated against current state, because the local
                    // cards are resolved from the payload ids.
                    if (localOrderedIds.Any(id =>
                            _state.Cards.Any(candidate =>
                                string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase)
                                && DodaluBoardRules.IsBucket(candidate))))
                    {
                        e.Handled = true;
                        return;
                    }

                    // The empty TargetStage together with TargetBucketId set to parent.Id puts the
                    // cards inside this bucket.
                    MoveCardStageRequested?.Invoke(
                        this,
                        new CardStageMoveRequest(
                            localCard,
                            TargetStage: "",
                            beforeCardId,
                            InsertAtPosition: true,
                            localOrderedIds.Count > 1 ? localOrderedIds : null,
                            TargetBucketId: parent.Id));
                    e.Handled = true;
                    return;
                }

                CardClipboardDropRequested?.Invoke(this, new CardClipboardDropRequest(clipboard, parent, beforeCardId, target));
                e.DragEffects = DragDropEffects.Copy;
                e.Handled = true;
                return;
            }

            if (TryGetAttachmentDropCardId(target, e.DataTransfer, out var attachCardId))
            {
                HideDragGhost();
                var attachPaths = AttachmentInputPaths.FromDataTransfer(e.DataTransfer);
                if (attachPaths.Count > 0)
                {
                    e.DragEffects = DragDropEffects.Copy;
                    CardFilesDropped?.Invoke(this, new CardFilesDropRequest(attachCardId, attachPaths));
                }

                e.Handled = true;
                return;
            }

            // The insertion point is recomputed for the live card move before the move is raised.
            UpdateParentDropTarget(parent, e);
            var beforeCardIdParent = _cardDropBeforeCardId;
            if (TryGetLiveCardFromDataTransfer(e.DataTransfer, out var droppedParent) && droppedParent is not null)
            {
                var orderedIds = GetDragMoveOrderedCardIds(droppedParent.Id);
                HideDragGhost();
                // Any bucket in the moved set makes the drop a no-op, the same rule the drag-over
                // check applies.
                if (orderedIds.Any(id => _state.Cards.Any(c =>
                        string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)
                        && DodaluBoardRules.IsBucket(c))))
                {
                    e.Handled = true;
                    return;
                }

                MoveCardStageRequested?.Invoke(
                    this,
                    new CardStageMoveRequest(
                        droppedParent,
                        TargetStage: "",
                        beforeCardIdParent,
                        InsertAtPosition: true,
                        orderedIds.Count > 1 ? orderedIds : null,
                        TargetBucketId: parent.Id));
                e.Handled = true;
                return;
            }

            HideDragGhost();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Records the bucket as the destination and clears the stage. Over a card border, the
    /// pointer's half decides the insertion point. For example, with a height of 60, y=20 inserts
    /// before that card, while y=45 inserts before its next sibling in this parent. Away from any
    /// card, the insertion card is cleared and the line is hidden.
    /// </summary>
    private void UpdateParentDropTarget(CardParent parent, DragEventArgs e)
    {
        if (_state is null)
        {
            ClearCardDropIndicator();
            return;
        }

        _cardDropStageId = null;
        _cardDropBucketId = parent.Id;
        // When the source is not inside a card border, the nearest card border to the pointer is
        // used instead.
        var cardBorder = FindCardBorder(e.Source as Visual) ?? FindNearestCardBorder(e.Source as Visual, e);
        var beforeCardId = (cardBorder as Control)?.Tag as string;
        if (beforeCardId is not null && !string.IsNullOrWhiteSpace(beforeCardId))
        {
            var height = cardBorder!.Bounds.Height;
            var y = e.GetPosition(cardBorder).Y;
            if (y < height / 2)
            {
                _cardDropBeforeCardId = beforeCardId;
                ShowCardDropIndicator(cardBorder, insertAbove: true);
            }
            else
            {
                _cardDropBeforeCardId = DodaluBoardRules.FindNextCardIdAmongSiblings(_state, parent, beforeCardId);
                ShowCardDropIndicator(cardBorder, insertAbove: false);
            }

            return;
        }

        _cardDropBeforeCardId = null;
        _cardDropIndicator.IsVisible = false;
    }
}
