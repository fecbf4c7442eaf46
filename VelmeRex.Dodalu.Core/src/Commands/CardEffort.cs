/*
 * Three handlers track effort per card: one reads a card's work log, one sets its initial
 * estimate, and one appends a work entry. Each checks the card id and the card's presence on the
 * board through the board store before reading or changing anything in the work store. Changes run
 * inside the work store's UpdateAsync callback, which returns a snapshot built by
 * CardWorkRules.Snapshot. Work entries cross the store boundary as clones, both when stored and
 * when returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed class GetCardEffortHandler(DodaluBoardStore boardStore, DodaluWorkStore workStore) :
    IRequestHandler<GetCardEffortRequest, GetCardEffortResult>
{
    public async Task<GetCardEffortResult> Handle(
        GetCardEffortRequest request,
        CancellationToken cancellationToken)
    {
        var cardId = EffortHandlerSupport.RequireCardId(request.CardId);
        // Reading only requires that the card exists, while the two handlers that change data
        // require an active card.
        await EffortHandlerSupport.RequireCardExistsAsync(boardStore, request.ProjectRoot, cardId, cancellationToken);
        var file = await workStore.LoadAsync(request.ProjectRoot, cancellationToken);
        // A card with no log leaves log null, so the entry list is empty and Snapshot receives
        // null.
        file.Cards.TryGetValue(cardId, out var log);
        var entries = CardWorkRules.OrderChronologically(log?.Entries ?? [])
            .Select(e => e.Clone())
            .ToList();
        return new(CardWorkRules.Snapshot(cardId, log), entries);
    }
}

public sealed class SetCardInitialEstimateHandler(DodaluBoardStore boardStore, DodaluWorkStore workStore) :
    IRequestHandler<SetCardInitialEstimateRequest, SetCardInitialEstimateResult>
{
    public async Task<SetCardInitialEstimateResult> Handle(
        SetCardInitialEstimateRequest request,
        CancellationToken cancellationToken)
    {
        var cardId = EffortHandlerSupport.RequireCardId(request.CardId);
        await EffortHandlerSupport.RequireActiveCardAsync(boardStore, request.ProjectRoot, cardId, cancellationToken);
        decimal? estimate = null;
        if (request.InitialEstimate is { } value)
            estimate = EffortFormat.Normalize(value);
        var snapshot = await workStore.UpdateAsync(request.ProjectRoot, file =>
        {
            file.Cards.TryGetValue(cardId, out var log);
            log ??= new CardWorkLog();
            // Once work has been logged, the estimate is fixed, even when the new value matches
            // the old one.
            if (CardWorkRules.HasWorkEntries(log))
                throw new InvalidOperationException("Initial estimate cannot be changed after work has been logged.");
            log.InitialEstimate = estimate;
            // Clearing the estimate on a log with no entries drops the card from the file. Any
            // other case stores the log, including one newly created just above.
            if (estimate is null && log.Entries.Count == 0)
                file.Cards.Remove(cardId);
            else
                file.Cards[cardId] = log;
            // After a removal this yields null, so a cleared estimate produces the same snapshot
            // as a card that was never tracked.
            file.Cards.TryGetValue(cardId, out var updated);
            return CardWorkRules.Snapshot(cardId, updated);
        }, cancellationToken);
        return new(true, snapshot);
    }
}

public sealed class AddWorkEntryHandler(DodaluBoardStore boardStore, DodaluWorkStore workStore) :
    IRequestHandler<AddWorkEntryRequest, AddWorkEntryResult>
{
    public async Task<AddWorkEntryResult> Handle(
        AddWorkEntryRequest request,
        CancellationToken cancellationToken)
    {
        var cardId = EffortHandlerSupport.RequireCardId(request.CardId);
        await EffortHandlerSupport.RequireActiveCardAsync(boardStore, request.ProjectRoot, cardId, cancellationToken);

        // The date is only validated here; the stored value is the trimmed input string, not a
        // reformatted parse.
        if (!CardWorkRules.TryParseDate(request.Date, out _))
            throw new ArgumentException("Work entry date must be YYYY-MM-DD.", nameof(request.Date));
        string? time = null;
        if (!string.IsNullOrWhiteSpace(request.Time))
        {
            if (!CardWorkRules.TryParseTime(request.Time, out var parsed))
                throw new ArgumentException("Work entry time must be HH:mm or omitted.", nameof(request.Time));
            time = CardWorkRules.FormatTime(parsed);
        }
        var spent = EffortFormat.Normalize(request.Spent);
        var remaining = EffortFormat.Normalize(request.Remaining);

        // The entry is built and validated before the store is touched. A clone goes into the log,
        // and this instance is returned to the caller.
        WorkEntry entry = new()
        {
            Id = CardWorkRules.NewEntryId(),
            Date = request.Date.Trim(),
            Time = time,
            Spent = spent,
            Remaining = remaining,
        };
        var snapshot = await workStore.UpdateAsync(request.ProjectRoot, file =>
        {
            // The first entry for a card creates its log.
            if (!file.Cards.TryGetValue(cardId, out var log))
            {
                log = new CardWorkLog();
                file.Cards[cardId] = log;
            }
            log.Entries.Add(entry.Clone());
            return CardWorkRules.Snapshot(cardId, log);
        }, cancellationToken);
        return new(true, entry, snapshot);
    }
}
