/*
 * Handlers that change several cards at once: delete cards, move them to a stage or parent, gather
 * them into a new bucket, or remove a bucket. Each does its board change inside
 * store.UpdateStateAsync, whose callback returns Save or NoChange together with a result, and the
 * handler passes that result on. Deletion then cleans up files and the work log once the board is
 * saved. Both move handlers go through MoveCardSet, which resolves the requested ids before the
 * board rule moves them.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

/// <summary>
/// Deletes cards for good; a bucket takes its cards with it. After the board is saved, each
/// card's spec and attachments folder are removed and its work log is dropped.
/// </summary>
public sealed class DeleteCardsHandler(DodaluBoardStore store, DodaluWorkStore workStore)
    : IRequestHandler<DeleteCardsRequest, DeleteCardsResult>
{
    public async Task<DeleteCardsResult> Handle(DeleteCardsRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentNullException.ThrowIfNull(request.CardIds);

        var deleted = await store.UpdateStateAsync(request.ProjectRoot, board =>
        {
            // The cascade set matches ids without regard to case, so "C1" in the request finds a
            // stored "c1".
            var cascade = DodaluBoardRules.ExpandBucketCascadeIds(board, request.CardIds).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Id and backing path are captured before removal because the cards are gone
            // afterwards and the cleanup needs the backing path to find each spec.
            var reaped = board.Cards.Where(card => cascade.Contains(card.Id)).Select(card => (card.Id, card.BackingDoc)).ToList();
            // When no requested id matches, nothing is saved, and the handler then returns 0
            // without touching files or the work log.
            if (reaped.Count == 0)
                return DodaluBoardUpdate<List<(string Id, string? BackingDoc)>>.NoChange(reaped);
            board.Cards.RemoveAll(card => cascade.Contains(card.Id));
            return DodaluBoardUpdate<List<(string Id, string? BackingDoc)>>.Save(reaped);
        }, cancellationToken);

        if (deleted.Result.Count == 0)
            return new DeleteCardsResult(0, []);

        // File cleanup runs only after the update returns. If the save throws, this is never
        // reached and the files stay. The spec folder comes from the saved state.
        foreach (var (id, backingDoc) in deleted.Result)
            CardAttachmentService.DeleteCardOwnedFiles(request.ProjectRoot, deleted.State.SpecDocumentsDirectory, id, backingDoc);
        await workStore.UpdateAsync(request.ProjectRoot, file =>
        {
            foreach (var (id, _) in deleted.Result)
                file.Cards.Remove(id);
            return true;
        }, cancellationToken);

        // Ids come from the stored cards, so they carry the board's casing and include the cards
        // swept in by the cascade, not only the requested ones.
        var ids = deleted.Result.Select(card => card.Id).ToList();
        return new DeleteCardsResult(ids.Count, ids);
    }
}

/// <summary>Moves cards, in the given order, into a stage before a card or at its end.</summary>
public sealed class MoveCardsToStageHandler(DodaluBoardStore store)
    : IRequestHandler<MoveCardsToStageRequest, MoveCardsToStageResult>
{
    public async Task<MoveCardsToStageResult> Handle(MoveCardsToStageRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.TargetStage);
        ArgumentNullException.ThrowIfNull(request.CardIds);
        // The target stage is trimmed, while BeforeCardId is passed to the rule exactly as given.
        return (await store.UpdateStateAsync(request.ProjectRoot, board =>
            MoveCardSet.Move(board, request.CardIds, ids => DodaluBoardRules.MoveCardsBefore(board, ids, request.TargetStage.Trim(), request.BeforeCardId)),
            cancellationToken)).Result;
    }
}

/// <summary>Moves cards into a stage or a bucket, before a card or at the end.</summary>
public sealed class MoveCardsToParentHandler(DodaluBoardStore store)
    : IRequestHandler<MoveCardsToParentRequest, MoveCardsToStageResult>
{
    public async Task<MoveCardsToStageResult> Handle(MoveCardsToParentRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentNullException.ThrowIfNull(request.Parent);
        ArgumentNullException.ThrowIfNull(request.CardIds);
        return (await store.UpdateStateAsync(request.ProjectRoot, board =>
            MoveCardSet.Move(board, request.CardIds, ids => DodaluBoardRules.MoveCardsBefore(board, ids, request.Parent, request.BeforeCardId)),
            cancellationToken)).Result;
    }
}

/// <summary>
/// Shared by both move handlers. Its move callback reports whether anything changed, and that
/// decides between Save and NoChange.
/// </summary>
internal static class MoveCardSet
{
    /// <summary>Known ids in request order, once each; nothing is saved when the move changes nothing.</summary>
    public static DodaluBoardUpdate<MoveCardsToStageResult> Move(
        DodaluState board,
        IReadOnlyList<string> cardIds,
        Func<IReadOnlyList<string>, bool> move)
    {
        var known = board.Cards.Select(card => card.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Blank and unknown ids are dropped, and each id is replaced by its stored spelling before
        // duplicates are removed. Example: ["A ", "a", "", "zz"] with a stored card "a" yields
        // ["a"].
        var ids = cardIds
            .Where(id => !string.IsNullOrWhiteSpace(id) && known.Contains(id.Trim()))
            .Select(id => board.Cards.First(card => string.Equals(card.Id, id.Trim(), StringComparison.OrdinalIgnoreCase)).Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // When the move changes nothing, the result reports 0 and an empty list even though ids
        // were resolved. An empty id list is still passed to the move.
        return move(ids)
            ? DodaluBoardUpdate<MoveCardsToStageResult>.Save(new MoveCardsToStageResult(ids.Count, ids))
            : DodaluBoardUpdate<MoveCardsToStageResult>.NoChange(new MoveCardsToStageResult(0, []));
    }
}

/// <summary>Makes a new bucket in the first card's stage and puts the cards in it, in the given order.</summary>
public sealed class PutCardsInBucketHandler(DodaluBoardStore store)
    : IRequestHandler<PutCardsInBucketRequest, PutCardsInBucketResult>
{
    public async Task<PutCardsInBucketResult> Handle(PutCardsInBucketRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentNullException.ThrowIfNull(request.CardIds);
        return (await store.UpdateStateAsync(request.ProjectRoot, board =>
        {
            var bucket = DodaluBoardRules.PutCardsInBucket(board, request.CardIds, request.Title, request.Tags);
            // Children are read back from the board and ordered by Index, so the result shows
            // their final order inside the new bucket.
            var childIds = board.Cards
                .Where(card => card.Parent?.IsBucket(bucket.Id) ?? false)
                .OrderBy(card => card.Index)
                .Select(card => card.Id)
                .ToList();
            return DodaluBoardUpdate<PutCardsInBucketResult>.Save(new PutCardsInBucketResult(true, bucket, childIds));
        }, cancellationToken)).Result;
    }
}

/// <summary>Removes a bucket; its cards move to a stage, are archived, or are deleted with it.</summary>
public sealed class DeleteBucketHandler(DodaluBoardStore store)
    : IRequestHandler<DeleteBucketRequest, DeleteBucketResult>
{
    public async Task<DeleteBucketResult> Handle(DeleteBucketRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.BucketId);
        return (await store.UpdateStateAsync(request.ProjectRoot, board =>
        {
            // The trimmed request is resolved to the stored id, so the result names the bucket
            // with the board's casing.
            var bucketId = DodaluBoardRules.FindCard(board, request.BucketId.Trim()).Id;
            // The disposition decides what happens to the bucket's cards. The target stage is
            // trimmed and may be null.
            DodaluBoardRules.DeleteBucket(board, bucketId, request.Disposition, request.TargetStageId?.Trim());
            return DodaluBoardUpdate<DeleteBucketResult>.Save(new DeleteBucketResult(true, bucketId));
        }, cancellationToken)).Result;
    }
}
