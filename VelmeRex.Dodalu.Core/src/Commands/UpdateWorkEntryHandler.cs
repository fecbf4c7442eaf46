/*
 * Edits one existing work entry in place, after the same id and card checks that deletion uses.
 * Each request field is applied only when it is given; null leaves that field unchanged. The edits
 * happen inside the work store's update callback, which returns the card's snapshot. A clone of
 * the edited entry is captured in that callback and returned with the snapshot.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed class UpdateWorkEntryHandler(
    DodaluBoardStore boardStore,
    DodaluWorkStore workStore)
    : IRequestHandler<UpdateWorkEntryRequest, UpdateWorkEntryResult>
{
    public async Task<UpdateWorkEntryResult> Handle(UpdateWorkEntryRequest request, CancellationToken cancellationToken)
    {
        var cardId = EffortHandlerSupport.RequireCardId(request.CardId);
        var entryId = EffortHandlerSupport.RequireEntryId(request.EntryId);
        await EffortHandlerSupport.RequireActiveCardAsync(boardStore, request.ProjectRoot, cardId, cancellationToken);

        WorkEntry? updated = null;
        var snapshot = await workStore.UpdateAsync(request.ProjectRoot, file =>
        {
            if (!file.Cards.TryGetValue(cardId, out var log))
                throw new InvalidOperationException($"No work log for card {cardId}.");
            // Ids are compared case-insensitively, and only the first matching entry is edited.
            var entry = log.Entries.FirstOrDefault(e => string.Equals(e.Id, entryId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Work entry {entryId} was not found.");
            if (request.Date is not null)
            {
                // The date only has to pass TryParseDate; it is stored as the trimmed original
                // text rather than being reformatted.
                if (!CardWorkRules.TryParseDate(request.Date, out _))
                    throw new ArgumentException("Work entry date must be YYYY-MM-DD.");
                entry.Date = request.Date.Trim();
            }
            // ClearTime takes precedence over Time. An empty or whitespace Time also clears the
            // time, and a parsable time is stored in FormatTime's form.
            if (request.ClearTime)
                entry.Time = null;
            else if (request.Time is not null)
            {
                if (string.IsNullOrWhiteSpace(request.Time))
                    entry.Time = null;
                else if (CardWorkRules.TryParseTime(request.Time, out var parsed))
                    entry.Time = CardWorkRules.FormatTime(parsed);
                else
                    throw new ArgumentException("Work entry time must be HH:mm or omitted.");
            }
            if (request.Spent is { } spent)
                entry.Spent = EffortFormat.Normalize(spent);
            if (request.Remaining is { } remaining)
                entry.Remaining = EffortFormat.Normalize(remaining);
            updated = entry.Clone();
            return CardWorkRules.Snapshot(cardId, log);
        }, cancellationToken);

        return new UpdateWorkEntryResult(true, updated, snapshot);
    }
}
