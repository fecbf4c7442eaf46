/*
 * Read-only handlers that load the board without calling UpdateStateAsync. GetBoard returns the
 * full project root path, the content path and the loaded board. ListCards first drops archived
 * cards, then filters by an exact parent or by a stage, and then sorts the result into a fixed
 * order.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed class GetBoardHandler(DodaluBoardStore store)
    : IRequestHandler<GetBoardRequest, GetBoardResult>
{
    public async Task<GetBoardResult> Handle(GetBoardRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);

        var board = await store.LoadStateAsync(request.ProjectRoot, cancellationToken);

        return new GetBoardResult(
            Path.GetFullPath(request.ProjectRoot),
            store.GetContentPath(request.ProjectRoot),
            board);
    }
}

public sealed class ListCardsHandler(DodaluBoardStore store)
    : IRequestHandler<ListCardsRequest, ListCardsResult>
{
    public async Task<ListCardsResult> Handle(ListCardsRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        // Stage and parent cannot be used together. The check runs before the board is loaded.
        if (request.Parent is not null && !string.IsNullOrWhiteSpace(request.Stage))
        {
            throw new InvalidOperationException("list_cards accepts stage or parent, not both.");
        }

        var board = await store.LoadStateAsync(request.ProjectRoot, cancellationToken);
        IEnumerable<CardRecord> cards = board.Cards.Where(static card => !card.IsArchived);

        if (request.Parent is not null)
        {
            // The parent is normalized first, so the filter compares against a trimmed id and a
            // known type.
            var parent = NormalizeListParent(request.Parent);
            cards = cards.Where(card => card.Parent?.EqualsParent(parent) == true);
        }
        else if (!string.IsNullOrWhiteSpace(request.Stage))
        {
            var stageId = request.Stage.Trim();
            // With IncludeContained, the list also includes cards in buckets whose resolved stage
            // matches, compared case-insensitively. Without it, only cards placed directly in the
            // stage are returned.
            cards = request.IncludeContained
                ? cards.Where(card =>
                    DodaluBoardRules.IsTopLevelInStage(card, stageId) ||
                    (card.Parent?.Type is not null &&
                     string.Equals(card.Parent.Type, "bucket", StringComparison.OrdinalIgnoreCase) &&
                     string.Equals(DodaluBoardRules.GetParentStageId(board, card), stageId, StringComparison.OrdinalIgnoreCase)))
                : cards.Where(card => DodaluBoardRules.IsTopLevelInStage(card, stageId));
        }

        // Ties on Index are broken by Title and then by Id, both case-insensitive, so equal-index
        // cards always come back in the same order.
        var ordered = cards
            .OrderBy(static card => card.Index)
            .ThenBy(static card => card.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static card => card.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new ListCardsResult(ordered.Count, ordered);
    }

    private static CardParent NormalizeListParent(CardParent parent)
    {
        // A null type or id is treated as empty. The id is checked first, so a blank id with a bad
        // type reports the id error.
        var type = parent.Type?.Trim() ?? "";
        var id = parent.Id?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new InvalidOperationException("parent.id is required.");
        }

        if (string.Equals(type, "stage", StringComparison.OrdinalIgnoreCase))
        {
            return CardParent.ForStage(id);
        }

        if (string.Equals(type, "bucket", StringComparison.OrdinalIgnoreCase))
        {
            return CardParent.ForBucket(id);
        }

        throw new InvalidOperationException("parent.type must be 'stage' or 'bucket'.");
    }
}
