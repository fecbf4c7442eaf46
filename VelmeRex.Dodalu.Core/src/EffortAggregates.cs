/*
 * Rolls per-card effort up to Stage and bucket level by pairing board state, which decides which
 * cards count, with the work file, which holds each card's log. Stage totals use every active card
 * whose parent stage matches, and bucket totals use what DodaluBoardRules.ActiveChildren returns
 * for the bucket. Both exclude cards whose Kind is "bucket", so containers add nothing of their
 * own. Per-card values come from CardWorkRules applied to the card's log, which is null when the
 * card has none. Sums pass through EffortFormat.Normalize, so they are rounded to two decimals and
 * a total above its maximum throws.
 */
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core;

/// <summary>
/// Derived effort rollups.
/// </summary>
public static class EffortAggregates
{
    /// <summary>Sum of remainings for all active non-bucket cards in a Stage.</summary>
    public static decimal StageRemaining(DodaluState state, DodaluWorkFile work, string stageId)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(work);
        ArgumentException.ThrowIfNullOrWhiteSpace(stageId);

        // Rounding is applied once to the total, not per card; for example, card remainings of
        // 1.25 and 2.5 give 3.75.
        return EffortFormat.Normalize(EnumerateActiveCardsInStage(state, stageId).Sum(card => CardRemaining(work, card.Id)));
    }

    public static decimal StageSpent(DodaluState state, DodaluWorkFile work, string stageId)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(work);
        ArgumentException.ThrowIfNullOrWhiteSpace(stageId);

        return EffortFormat.Normalize(EnumerateActiveCardsInStage(state, stageId).Sum(card => CardSpent(work, card.Id)));
    }

    public static decimal BucketRemaining(DodaluState state, DodaluWorkFile work, string bucketId)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(work);
        ArgumentException.ThrowIfNullOrWhiteSpace(bucketId);

        // Child buckets are skipped, so a nested bucket's cards count here only if ActiveChildren
        // itself yields them.
        return EffortFormat.Normalize(DodaluBoardRules.ActiveChildren(state, bucketId)
            .Where(card => !string.Equals(card.Kind, "bucket", StringComparison.OrdinalIgnoreCase))
            .Sum(card => CardRemaining(work, card.Id)));
    }

    public static decimal BucketSpent(DodaluState state, DodaluWorkFile work, string bucketId)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(work);
        ArgumentException.ThrowIfNullOrWhiteSpace(bucketId);

        return EffortFormat.Normalize(DodaluBoardRules.ActiveChildren(state, bucketId)
            .Where(card => !string.Equals(card.Kind, "bucket", StringComparison.OrdinalIgnoreCase))
            .Sum(card => CardSpent(work, card.Id)));
    }

    public static bool StageHasAnyEffortSet(DodaluState state, DodaluWorkFile work, string stageId)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(work);
        ArgumentException.ThrowIfNullOrWhiteSpace(stageId);

        // Any stops at the first card with effort set, and a stage without qualifying cards
        // returns false.
        return EnumerateActiveCardsInStage(state, stageId).Any(card => CardHasEffortSet(work, card.Id));
    }

    public static bool BucketHasAnyEffortSet(DodaluState state, DodaluWorkFile work, string bucketId)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(work);
        ArgumentException.ThrowIfNullOrWhiteSpace(bucketId);

        return DodaluBoardRules.ActiveChildren(state, bucketId)
            .Where(card => !string.Equals(card.Kind, "bucket", StringComparison.OrdinalIgnoreCase))
            .Any(card => CardHasEffortSet(work, card.Id));
    }

    public static decimal CardRemaining(DodaluWorkFile work, string cardId)
    {
        // On a miss, log stays null and CardWorkRules handles it; the lookup ignores case when the
        // map came through DodaluWorkStore.Normalize.
        work.Cards.TryGetValue(cardId, out var log);
        return CardWorkRules.RemainingOf(log);
    }

    public static decimal CardSpent(DodaluWorkFile work, string cardId)
    {
        work.Cards.TryGetValue(cardId, out var log);
        return CardWorkRules.SpentTotalOf(log);
    }

    public static bool CardHasEffortSet(DodaluWorkFile work, string cardId)
    {
        work.Cards.TryGetValue(cardId, out var log);
        return CardWorkRules.HasEffortSet(log);
    }

    /// <summary>
    /// Lazy iterator with no argument checks of its own; the public aggregates validate stageId
    /// before calling it.
    /// </summary>
    public static IEnumerable<CardRecord> EnumerateActiveCardsInStage(DodaluState state, string stageId)
    {
        foreach (var card in DodaluBoardRules.ActiveCards(state))
        {
            if (string.Equals(card.Kind, "bucket", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The parent stage is resolved per card and compared ignoring case.
            if (string.Equals(DodaluBoardRules.GetParentStageId(state, card), stageId, StringComparison.OrdinalIgnoreCase))
            {
                yield return card;
            }
        }
    }
}
