/*
 * Defines request and result records for editing and deleting work entries, plus a handler that
 * moves a card to a target stage. The handler checks its inputs, then hands a callback to the
 * store's UpdateStateAsync. The callback either returns NoChange with a reason or changes the card
 * and returns Save. A card's position comes either from placing it before another card or from an
 * order number, which is the explicit value or one derived from the placement mode.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed record AddWorkEntryResult(bool Created, WorkEntry Entry, CardEffortSnapshot Snapshot);

// ---------------------------------------------------------------------------
// UpdateWorkEntry
// ---------------------------------------------------------------------------

public sealed record UpdateWorkEntryRequest(
    string ProjectRoot,
    string CardId,
    string EntryId,
    string? Date = null,
    string? Time = null,
    bool ClearTime = false,
    decimal? Spent = null,
    decimal? Remaining = null) : IRequest<UpdateWorkEntryResult>;
public sealed record UpdateWorkEntryResult(bool Updated, WorkEntry Entry, CardEffortSnapshot Snapshot);

// ---------------------------------------------------------------------------
// DeleteWorkEntry
// ---------------------------------------------------------------------------

public sealed record DeleteWorkEntryRequest(string ProjectRoot, string CardId, string EntryId) : IRequest<DeleteWorkEntryResult>;
public sealed record DeleteWorkEntryResult(bool Deleted, CardEffortSnapshot Snapshot);

// ---------------------------------------------------------------------------
// MoveCardStage
// ---------------------------------------------------------------------------

public sealed class MoveCardStageHandler(DodaluBoardStore store) : IRequestHandler<MoveCardStageRequest, MoveCardStageResult> {
    /// <summary>
    /// The three identifiers must be non-blank before the store is touched. The value returned is
    /// the result that MoveCard wrapped, whether or not anything was saved.
    /// </summary>
    public async Task<MoveCardStageResult> Handle(MoveCardStageRequest request, CancellationToken cancellationToken) {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.CardId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.TargetStage);
        var result = await store.UpdateStateAsync(request.ProjectRoot, state => MoveCard(state, request), cancellationToken);
        return result.Result;
    }

    private static DodaluBoardUpdate<MoveCardStageResult> MoveCard(DodaluState state, MoveCardStageRequest request) {
        DodaluBoardRules.EnsureStageExists(state, request.TargetStage);
        var card = DodaluBoardRules.FindCard(state, request.CardId);
        // When a required current stage is given, it is compared case-insensitively with the
        // card's parent stage. A mismatch returns NoChange, so nothing is saved.
        if (!string.IsNullOrWhiteSpace(request.RequiredCurrentStage)
            && !string.Equals(DodaluBoardRules.GetParentStageId(state, card), request.RequiredCurrentStage, StringComparison.OrdinalIgnoreCase))
            return DodaluBoardUpdate<MoveCardStageResult>.NoChange(MoveCardStageResult.NotMoved($"Card '{card.Id}' is in stage '{DodaluBoardRules.GetParentStageId(state, card)}', not '{request.RequiredCurrentStage}'."));

        // Explicit positioning takes precedence over order resolution. MoveCardBefore reports
        // false when the card already sits there.
        if (request.InsertAtPosition || !string.IsNullOrWhiteSpace(request.BeforeCardId)) {
            if (!DodaluBoardRules.MoveCardBefore(state, card, request.TargetStage, request.BeforeCardId))
                return DodaluBoardUpdate<MoveCardStageResult>.NoChange(MoveCardStageResult.NotMoved("Card is already in that position."));
            return DodaluBoardUpdate<MoveCardStageResult>.Save(MoveCardStageResult.Success(card));
        }

        var order = ResolveOrder(state, card, request);
        // A save is needed if the stage changes, the index changes, or the card is archived. So a
        // card that is archived but already in place is still restored.
        var changing = card.Parent is null || !card.Parent.IsStage(request.TargetStage);
        var moving = card.Index != order;
        var archiving = card.IsArchived;
        if (!changing && !moving && !archiving)
            return DodaluBoardUpdate<MoveCardStageResult>.NoChange(MoveCardStageResult.NotMoved("Card is already in that position."));

        // Moving always unarchives the card and clears its archive time.
        DodaluBoardRules.SetParentStage(card, request.TargetStage);
        card.Index = order;
        card.IsArchived = false;
        card.ArchivedAtUtc = null;
        return DodaluBoardUpdate<MoveCardStageResult>.Save(MoveCardStageResult.Success(card));
    }

    /// <summary>
    /// A positive Order wins outright. A null, zero or negative Order falls through to Placement,
    /// and any unlisted placement appends like Append.
    /// </summary>
    private static int ResolveOrder(DodaluState state, CardRecord card, MoveCardStageRequest request)
        => request.Order is > 0
            ? request.Order.Value
            : request.Placement switch {
                MoveCardStagePlacement.Prepend => PreviousOrder(state, request.TargetStage),
                MoveCardStagePlacement.Preserve => card.Index,
                MoveCardStagePlacement.Append => DodaluBoardRules.NextOrder(state, request.TargetStage),
                _ => DodaluBoardRules.NextOrder(state, request.TargetStage)
            };

    /// <summary>
    /// Returns the smallest index among top-level cards in the stage minus 10. For example, indexes
    /// 20 and 30 give 10, and an empty stage gives 10 − 10 = 0.
    /// </summary>
    private static int PreviousOrder(DodaluState state, string stage)
        => DodaluBoardRules.Normalize(state).Cards
            .Where(card => DodaluBoardRules.IsTopLevelInStage(card, stage))
            .Select(card => card.Index)
            .DefaultIfEmpty(10)
            .Min() - 10;
}
