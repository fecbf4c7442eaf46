/*
 * Removes one work entry from a card's log after checking both ids and confirming that the card
 * exists and is not a bucket. The removal runs inside the work store's update callback, which
 * returns the card's effort snapshot. A log left with no initial estimate and no entries is
 * dropped from the file, and its snapshot is built from null.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed class DeleteWorkEntryHandler(
    DodaluBoardStore boardStore,
    DodaluWorkStore workStore)
    : IRequestHandler<DeleteWorkEntryRequest, DeleteWorkEntryResult>
{
    public async Task<DeleteWorkEntryResult> Handle(DeleteWorkEntryRequest request, CancellationToken cancellationToken)
    {
        var cardId = EffortHandlerSupport.RequireCardId(request.CardId);
        var entryId = EffortHandlerSupport.RequireEntryId(request.EntryId);
        await EffortHandlerSupport.RequireActiveCardAsync(boardStore, request.ProjectRoot, cardId, cancellationToken);

        var snapshot = await workStore.UpdateAsync(request.ProjectRoot, file =>
        {
            if (!file.Cards.TryGetValue(cardId, out var log))
                throw new InvalidOperationException($"No work log for card {cardId}.");
            // Ids are compared case-insensitively, so every entry whose id differs only in letter
            // case is removed in one call.
            var removed = log.Entries.RemoveAll(e => string.Equals(e.Id, entryId, StringComparison.OrdinalIgnoreCase));
            if (removed == 0)
                throw new InvalidOperationException($"Work entry {entryId} was not found.");
            if (log.InitialEstimate is null && log.Entries.Count == 0)
            {
                file.Cards.Remove(cardId);
                return CardWorkRules.Snapshot(cardId, null);
            }
            return CardWorkRules.Snapshot(cardId, log);
        }, cancellationToken);

        return new DeleteWorkEntryResult(true, snapshot);
    }
}
