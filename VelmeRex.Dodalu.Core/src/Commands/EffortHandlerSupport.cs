/*
 * Shared guards for the effort handlers. Blank ids are rejected and the rest are returned trimmed.
 * A card must exist on the board and must not be a bucket.
 */
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core.Commands;

internal static class EffortHandlerSupport
{
    public static string RequireCardId(string cardId)
    {
        if (string.IsNullOrWhiteSpace(cardId))
            throw new ArgumentException("Card id is required.");
        return cardId.Trim();
    }

    public static string RequireEntryId(string entryId)
    {
        if (string.IsNullOrWhiteSpace(entryId))
            throw new ArgumentException("Work entry id is required.");
        return entryId.Trim();
    }

    public static async Task RequireCardExistsAsync(
        DodaluBoardStore boardStore, string projectRoot, string cardId, CancellationToken cancellationToken)
    {
        var state = await boardStore.LoadStateAsync(projectRoot, cancellationToken);
        // The board state is reloaded on each call. Card ids are compared case-insensitively, so
        // "a1" finds card "A1"; a kind of "Bucket" in any letter case is refused.
        var card = state.Cards.FirstOrDefault(c => string.Equals(c.Id, cardId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Card {cardId} was not found.");
        if (string.Equals(card.Kind, "bucket", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Buckets do not have effort.");
    }

    /// <summary>
    /// Delegates straight to RequireCardExistsAsync, so it checks only that the card exists and
    /// that its kind is not a bucket.
    /// </summary>
    public static async Task RequireActiveCardAsync(
        DodaluBoardStore boardStore, string projectRoot, string cardId, CancellationToken cancellationToken) =>
        await RequireCardExistsAsync(boardStore, projectRoot, cardId, cancellationToken);
}
