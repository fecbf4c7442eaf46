/*
 * Creates cards, updates cards and replaces a board's stage list. Each handler checks its request
 * first, then passes a callback to store.UpdateStateAsync, which hands it the board to change. The
 * callback returns its result wrapped in DodaluBoardUpdate.Save, and the handler unwraps it
 * through .Result. When a card is created, its parent is picked in a fixed order: a bucket always
 * goes under a stage, and any other card takes a bucket parent, then a stage parent, then the
 * requested stage or the first stage. Replacing stages fails if any non-archived card would be
 * left in a stage that was removed.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed class CreateCardHandler(DodaluBoardStore store)
    : IRequestHandler<CreateCardRequest, CreateCardResult>
{
    public async Task<CreateCardResult> Handle(CreateCardRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentNullException.ThrowIfNull(request.Card);

        if (string.IsNullOrWhiteSpace(request.Card.Title))
        {
            throw new InvalidOperationException("create_card requires title.");
        }

        return (await store.UpdateStateAsync(
            request.ProjectRoot,
            board =>
            {
                // The first stage is the one with the lowest Index. On a board with no stages,
                // FirstOrDefault yields null and "to-do" is used instead.
                var firstStage = board.Stages
                    .OrderBy(static stage => stage.Index)
                    .Select(static stage => stage.Id)
                    .FirstOrDefault() ?? "to-do";

                var card = request.Card.ToCard(firstStage);
                // This assignment overwrites any Id that ToCard produced, so the board always
                // allocates the new card's id.
                card.Id = CardIds.AllocateNextId(board);

                if (DodaluBoardRules.IsBucket(card))
                {
                    // For a bucket, a stage-typed parent with a non-blank id wins, then
                    // request.Card.Stage, then the first stage. A bucket-typed parent is ignored
                    // here, so a bucket always ends up under a stage.
                    var bucketStage = card.Parent is { Type: not null } parentRef &&
                                       string.Equals(parentRef.Type, "stage", StringComparison.OrdinalIgnoreCase) &&
                                       !string.IsNullOrWhiteSpace(parentRef.Id)
                        ? parentRef.Id
                        : request.Card.Stage ?? firstStage;

                    DodaluBoardRules.EnsureStageExists(board, bucketStage);
                    DodaluBoardRules.SetParentStage(card, bucketStage);
                    // Summary and BackingDoc are cleared after ToCard, so a bucket never keeps
                    // either value from the input.
                    card.Summary = null;
                    card.BackingDoc = null;
                }
                else if (card.Parent is { Type: not null } parent &&
                         string.Equals(parent.Type, "bucket", StringComparison.OrdinalIgnoreCase) &&
                         !string.IsNullOrWhiteSpace(parent.Id))
                {
                    // The type check is case-insensitive, so "Bucket" and "bucket" both reach this
                    // branch.
                    var bucket = DodaluBoardRules.FindCard(board, parent.Id);
                    // The parent must itself be a bucket. Naming an ordinary card as the parent
                    // throws, and the board is not changed.
                    if (!DodaluBoardRules.IsBucket(bucket))
                    {
                        throw new InvalidOperationException($"Card '{parent.Id}' is not a bucket.");
                    }

                    DodaluBoardRules.SetParentBucket(card, bucket.Id);
                }
                else if (card.Parent is { Type: not null } stageParent &&
                         string.Equals(stageParent.Type, "stage", StringComparison.OrdinalIgnoreCase) &&
                         !string.IsNullOrWhiteSpace(stageParent.Id))
                {
                    DodaluBoardRules.EnsureStageExists(board, stageParent.Id);
                    DodaluBoardRules.SetParentStage(card, stageParent.Id);
                }
                else
                {
                    var stage = request.Card.Stage ?? firstStage;
                    DodaluBoardRules.EnsureStageExists(board, stage);
                    DodaluBoardRules.SetParentStage(card, stage);
                }

                // An Index of zero or less is replaced by NextOrder under the card's resolved
                // parent. The first stage is only a fallback for when Parent is still null.
                if (card.Index <= 0)
                {
                    card.Index = DodaluBoardRules.NextOrder(board, card.Parent ?? CardParent.ForStage(firstStage));
                }

                // A new card has no tags to add to, so Tags is used and AddTags stands in for it
                // when Tags is null. RemoveTags is not applied on create.
                TagAssignment.ApplyToCard(
                    board,
                    card,
                    tags: request.Card.Tags ?? request.Card.AddTags,
                    addTags: null,
                    removeTags: null);

                // The card is added only after every parent check has passed, so a throw above
                // leaves board.Cards without the new card.
                board.Cards.Add(card);

                return DodaluBoardUpdate<CreateCardResult>.Save(new CreateCardResult(true, card));
            },
            cancellationToken)).Result;
    }
}

public sealed class UpdateCardHandler(DodaluBoardStore store)
    : IRequestHandler<UpdateCardRequest, UpdateCardResult>
{
    public async Task<UpdateCardResult> Handle(UpdateCardRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentNullException.ThrowIfNull(request.Card);

        // The id is checked before the board is loaded, so a request without an id never reaches
        // UpdateStateAsync.
        if (string.IsNullOrWhiteSpace(request.Card.Id))
        {
            throw new InvalidOperationException("update_card requires id.");
        }

        return (await store.UpdateStateAsync(
            request.ProjectRoot,
            board =>
            {
                var card = DodaluBoardRules.FindCard(board, request.Card.Id);
                BoardCardInputApplier.ApplyCardInput(card, request.Card, clearMissingScalars: false);
                // Unlike create, update passes Tags, AddTags and RemoveTags on separately.
                TagAssignment.ApplyToCard(
                    board,
                    card,
                    tags: request.Card.Tags,
                    addTags: request.Card.AddTags,
                    removeTags: request.Card.RemoveTags);

                return DodaluBoardUpdate<UpdateCardResult>.Save(new UpdateCardResult(true, card));
            },
            cancellationToken)).Result;
    }
}

public sealed class ReplaceStagesHandler(DodaluBoardStore store)
    : IRequestHandler<ReplaceStagesRequest, ReplaceStagesResult>
{
    public async Task<ReplaceStagesResult> Handle(ReplaceStagesRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentNullException.ThrowIfNull(request.Stages);

        // An empty stage list is rejected before the board is loaded.
        if (request.Stages.Count == 0)
        {
            throw new InvalidOperationException("At least one stage is required.");
        }

        return (await store.UpdateStateAsync(
            request.ProjectRoot,
            board =>
            {
                // Each stage gets a normalized id and a trimmed title, with null becoming "". A
                // missing color becomes "#2b3340". An Index of zero or less becomes its position
                // spaced by ten; for example, the third entry gets (2+1)*10 = 30.
                var stages = request.Stages
                    .Select((stage, index) => new StageDefinition
                    {
                        Id = DodaluBoardRules.NormalizeStageId(stage.Id, stage.Title),
                        Title = stage.Title?.Trim() ?? "",
                        Index = stage.Index > 0 ? stage.Index : (index + 1) * 10,
                        BackgroundColor = DodaluBoardRules.NormalizeColor(stage.BackgroundColor, "#2b3340"),
                        Width = DodaluBoardRules.NormalizeStageWidth(stage.Width)
                    })
                    .ToList();

                // Stage ids are compared case-insensitively, so renaming "Done" to "done" does not
                // count as removing that stage.
                var stageIds = stages.Select(stage => stage.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Only non-archived cards whose parent is directly a stage are checked. Archived
                // cards and cards inside buckets do not block the removal of a stage.
                var removedStageCards = board.Cards
                    .Where(card =>
                        !card.IsArchived &&
                        card.Parent is { Type: string t } &&
                        string.Equals(t, "stage", StringComparison.OrdinalIgnoreCase) &&
                        !stageIds.Contains(card.Parent.Id))
                    .Select(static card => card.Id)
                    .ToList();

                if (removedStageCards.Count > 0)
                {
                    throw new InvalidOperationException(
                        $"Cannot remove stages that still contain cards: {string.Join(", ", removedStageCards)}.");
                }

                // The whole list is swapped in, so any existing stage left out of the request is
                // dropped.
                board.Stages = stages;
                return DodaluBoardUpdate<ReplaceStagesResult>.Save(new ReplaceStagesResult(true, stages));
            },
            cancellationToken)).Result;
    }
}
