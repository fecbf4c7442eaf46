/*
 * Connects a board view to the project's stored state. CreateDashboard builds a DashboardView,
 * fills it with the initial state, and routes each UI event to a caller-supplied actions object.
 * The async command methods each send a request through the mediator and then reload the project
 * state through the project service, so the caller gets a complete fresh state and not a patch.
 * Some commands instead return NoChange without reloading when the handler reports nothing was
 * affected. Each command method catches any exception and returns a Failed result with a title and
 * a message that includes the exception text. Card create and edit commands may first merge new
 * tags into the project tag list, and they create a backing document when the card's path is a
 * versioned markdown path.
 */
using Avalonia.Controls;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.App.Views;

public sealed class ProjectDashboardController
{
    /// <summary>
    /// Reads the whole project state. It runs after each successful command to rebuild the result,
    /// and in some commands before the change to read feature flags or existing tags.
    /// </summary>
    private readonly DodaluProjectService _projects;
    /// <summary>
    /// Every board mutation in this class goes through this mediator as a request and result pair.
    /// The controller never edits state objects itself.
    /// </summary>
    private readonly IMediator _mediator;
    /// <summary>
    /// Used only to make sure a card's backing document exists after a create or update whose
    /// backing path is versioned markdown.
    /// </summary>
    private readonly CardDocumentService _cardDocuments;

    public ProjectDashboardController(
        DodaluProjectService projects,
        IMediator mediator,
        CardDocumentService cardDocuments)
    {
        _projects = projects;
        _mediator = mediator;
        _cardDocuments = cardDocuments;
    }

    /// <summary>
    /// Builds the view and subscribes one async lambda per view event. Each lambda unpacks the
    /// event payload and forwards it to the matching member of actions, so the view knows nothing
    /// about storage. state and actions are null-checked; projectRoot is passed to SetBoard
    /// unchecked.
    /// </summary>
    public DashboardView CreateDashboard(
        string projectRoot,
        DodaluState state,
        DashboardActions actions)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(actions);
        var dashboard = new DashboardView();
        // The view is filled with the initial state before any event handler is subscribed.
        dashboard.SetBoard(projectRoot, state, null);
        dashboard.CardRequested += async (_, card) =>
            await actions.OpenCardDocumentAsync(card);
        dashboard.EditCardRequested += async (_, request) =>
            await actions.EditCardAsync(request.Card, request.Launcher);
        dashboard.RemoveCardRequested += async (_, card) =>
            await actions.RemoveCardAsync(card);
        dashboard.DeleteArchivedCardRequested += async (_, card) =>
            await actions.DeleteArchivedCardAsync(card);
        dashboard.DeleteAllArchivedCardsRequested += async (_, launcher) =>
            await actions.DeleteAllArchivedCardsAsync(launcher);
        dashboard.CreateCardRequested += async (_, request) =>
            await actions.CreateCardAsync(request.StageId, request.Launcher);
        dashboard.CreateBucketRequested += async (_, request) =>
            await actions.CreateBucketAsync(request.StageId, request.Launcher);
        dashboard.PutCardsInBucketRequested += async (_, request) =>
            await actions.PutCardsInBucketAsync(request.CardIds, request.Launcher);
        dashboard.CreateCardInBucketRequested += async (_, request) =>
            await actions.CreateCardInBucketAsync(request.BucketId, request.Launcher);
        // A drag can end in one of three moves, checked in order: into a bucket, a multi-card
        // stage move, or a single-card stage move. For example, dropping three selected cards on a
        // bucket calls MoveCardsIntoBucketAsync with all three ids. Dropping the same three on a
        // stage calls MoveVisibleCardsAsync. Dropping one card on a stage calls
        // MoveCardStageAsync.
        dashboard.MoveCardStageRequested += async (_, request) =>
        {
            // A bucket target wins over the stage target, and TargetStage and InsertAtPosition are
            // not passed on this path. If OrderedCardIds is null or empty, only the dragged card's
            // id is moved.
            if (!string.IsNullOrWhiteSpace(request.TargetBucketId))
            {
                await actions.MoveCardsIntoBucketAsync(
                    request.OrderedCardIds is { Count: > 0 }
                        ? request.OrderedCardIds
                        : [request.Card.Id],
                    request.TargetBucketId,
                    request.BeforeCardId);
                return;
            }
            // Needs more than one id. A list holding a single id falls through to the single-card
            // move, which uses request.Card and not the list entry.
            if (request.OrderedCardIds is { Count: > 1 })
            {
                await actions.MoveVisibleCardsAsync(
                    request.OrderedCardIds,
                    request.TargetStage,
                    request.BeforeCardId,
                    request.InsertAtPosition);
                return;
            }

            await actions.MoveCardStageAsync(
                request.Card,
                request.TargetStage,
                request.BeforeCardId,
                request.InsertAtPosition);
        };
        // This batch move never carries a position: it passes no before-card id, and
        // insertAtPosition is false.
        dashboard.MoveVisibleCardsRequested += async (_, request) =>
            await actions.MoveVisibleCardsAsync(request.CardIds, request.TargetStageId, null, false);
        dashboard.DeleteVisibleCardsRequested += async (_, request) =>
            await actions.DeleteVisibleCardsAsync(request.StageTitle, request.CardIds, request.Launcher);
        dashboard.AdjustSelectedCardTagsRequested += async (_, request) =>
            await actions.AdjustSelectedCardTagsAsync(request.CardIds, request.AddTagId, request.RemoveTagId);
        dashboard.AddColumnRequested += async (_, launcher) =>
            await actions.AddColumnAsync(launcher);
        dashboard.UpdateColumnRequested += async (_, request) =>
            await actions.UpdateColumnAsync(request.Stage, request.Launcher);
        dashboard.ColumnTitleChangedRequested += async (_, request) =>
            await actions.UpdateColumnTitleAsync(request.StageId, request.Title);
        dashboard.ColumnWidthChangedRequested += async (_, request) =>
            await actions.UpdateColumnWidthAsync(request.StageId, request.Width);
        dashboard.ReorderColumnsRequested += async (_, stages) =>
            await actions.ReorderColumnsAsync(stages);
        dashboard.MoveColumnLeftRequested += async (_, stageId) =>
            await actions.MoveColumnLeftAsync(stageId);
        dashboard.MoveColumnRightRequested += async (_, stageId) =>
            await actions.MoveColumnRightAsync(stageId);
        dashboard.CollapsedStagesChanged += async (_, stageIds) =>
            await actions.SaveCollapsedStagesAsync(stageIds);
        dashboard.ArchivedColumnCollapsedChanged += async (_, collapsed) =>
            await actions.SaveArchivedColumnCollapsedAsync(collapsed);
        dashboard.AddWorkRequested += async (_, request) =>
            await actions.AddWorkAsync(request.Card, request.Launcher);
        return dashboard;
    }

    /// <summary>
    /// Reloads state without sending any command. A load failure becomes a Failed result and does
    /// not throw.
    /// </summary>
    public async Task<DashboardCardCommandResult> RefreshAsync(string projectRoot)
    {
        try
        {
            var state = await _projects.LoadStateAsync(projectRoot);
            return DashboardCardCommandResult.Refreshed(state);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not refresh board",
                $"Dodalu could not reload the board.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Merges any new tags, creates the card, creates its document when needed, then reloads. The
    /// card returned is the one from the reloaded state, so the caller sees the stored version. A
    /// null tagIds is sent as an empty list.
    /// </summary>
    public async Task<DashboardCardCommandResult> CreateCardAsync(
        string projectRoot,
        string stageId,
        string title,
        string summary,
        string? backingDoc = null,
        IReadOnlyList<string>? tagIds = null,
        IReadOnlyList<TagDefinition>? newTags = null)
    {
        try
        {
            // Tags are written before the card request. If card creation then fails, the merged
            // tags stay saved, and the Failed result does not mention them.
            await EnsureTagsMergedAsync(projectRoot, newTags);
            var created = await _mediator.Send<CreateCardResult>(
                new CreateCardRequest(projectRoot, new BoardCardInput
                {
                    Title = title,
                    Stage = stageId,
                    Summary = summary,
                    BackingDoc = backingDoc,
                    Tags = tagIds?.ToList() ?? [],
                }));
            // Only versioned markdown paths get a document created. Any other backing path, or
            // none, is stored as given with no file work.
            if (BackingDocumentConventions.IsVersionedMarkdownPath(created.Card.BackingDoc))
            {
                await _cardDocuments.EnsureDocumentAsync(projectRoot, created.Card);
            }
            var state = await _projects.LoadStateAsync(projectRoot);
            // Finds the new card in the reloaded state by id, ignoring case. If it is missing
            // there, the card from the create result is returned instead.
            var createdCard = state.Cards.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, created.Card.Id, StringComparison.OrdinalIgnoreCase))
                ?? created.Card;
            return DashboardCardCommandResult.Refreshed(state, createdCard);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not create card",
                $"Dodalu could not create '{title}'.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Sends a card request with Kind "bucket" and no summary or backing document, so no document
    /// step runs. The returned card comes straight from the create result and is not looked up in
    /// the reloaded state.
    /// </summary>
    public async Task<DashboardCardCommandResult> CreateBucketAsync(
        string projectRoot,
        string stageId,
        string title,
        IReadOnlyList<string>? tags = null,
        IReadOnlyList<TagDefinition>? newTags = null)
    {
        try
        {
            await EnsureTagsMergedAsync(projectRoot, newTags);
            var created = await _mediator.Send<CreateCardResult>(
                new CreateCardRequest(projectRoot, new BoardCardInput
                {
                    Title = title,
                    Stage = stageId,
                    Kind = "bucket",
                    Tags = tags is null ? [] : [.. tags],
                }));
            var state = await _projects.LoadStateAsync(projectRoot);
            return DashboardCardCommandResult.Refreshed(state, created.Card);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not create bucket",
                $"Dodalu could not create '{title}'.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// One request both creates the bucket and moves the listed cards into it. The result's Bucket
    /// becomes the highlighted card. New tags are merged first, as for single cards.
    /// </summary>
    public async Task<DashboardCardCommandResult> PutCardsInBucketAsync(
        string projectRoot,
        IReadOnlyList<string> cardIds,
        string title,
        IReadOnlyList<string>? tags = null,
        IReadOnlyList<TagDefinition>? newTags = null)
    {
        try
        {
            await EnsureTagsMergedAsync(projectRoot, newTags);
            var created = await _mediator.Send<PutCardsInBucketResult>(
                new PutCardsInBucketRequest(projectRoot, cardIds, title, tags));
            var state = await _projects.LoadStateAsync(projectRoot);
            return DashboardCardCommandResult.Refreshed(state, created.Bucket);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not put cards in bucket",
                $"Dodalu could not create '{title}'.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// The new card gets a bucket parent and no stage. Unlike CreateCardAsync, it takes no tags, so
    /// no tag merge runs. The document and lookup steps are the same.
    /// </summary>
    public async Task<DashboardCardCommandResult> CreateCardInBucketAsync(
        string projectRoot,
        string bucketId,
        string title)
    {
        try
        {
            var created = await _mediator.Send<CreateCardResult>(
                new CreateCardRequest(projectRoot, new BoardCardInput
                {
                    Title = title,
                    Parent = CardParent.ForBucket(bucketId),
                }));
            if (BackingDocumentConventions.IsVersionedMarkdownPath(created.Card.BackingDoc))
            {
                await _cardDocuments.EnsureDocumentAsync(projectRoot, created.Card);
            }
            var state = await _projects.LoadStateAsync(projectRoot);
            var createdCard = state.Cards.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, created.Card.Id, StringComparison.OrdinalIgnoreCase))
                ?? created.Card;
            return DashboardCardCommandResult.Refreshed(state, createdCard);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not create card",
                $"Dodalu could not create '{title}'.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// The handler's move count is ignored, so this always reloads and returns Refreshed, even when
    /// nothing moved. The stage move methods return NoChange in that case.
    /// </summary>
    public async Task<DashboardCardCommandResult> MoveCardsIntoBucketAsync(
        string projectRoot,
        IReadOnlyList<string> cardIds,
        string bucketId,
        string? beforeCardId)
    {
        try
        {
            await _mediator.Send<MoveCardsToStageResult>(
                new MoveCardsToParentRequest(
                    projectRoot,
                    cardIds,
                    CardParent.ForBucket(bucketId),
                    beforeCardId));
            var state = await _projects.LoadStateAsync(projectRoot);
            return DashboardCardCommandResult.Refreshed(state);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not move cards",
                $"Dodalu could not move cards into the bucket.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Sends the full editable field set for the card's id. A null backingDoc or summary is sent as
    /// an empty string, and a null tagIds as an empty list, so none of them is left out of the
    /// request. When ensureDocument is false, the document step is skipped even for a versioned
    /// markdown path.
    /// </summary>
    public async Task<DashboardCardCommandResult> UpdateCardAsync(
        string projectRoot,
        CardRecord card,
        string title,
        string summary,
        string? backingDoc = null,
        IReadOnlyList<string>? tagIds = null,
        IReadOnlyList<TagDefinition>? newTags = null,
        bool ensureDocument = true)
    {
        try
        {
            await EnsureTagsMergedAsync(projectRoot, newTags);
            var updated = await _mediator.Send<UpdateCardResult>(
                new UpdateCardRequest(projectRoot, new BoardCardInput
                {
                    Id = card.Id,
                    Title = title,
                    Summary = summary ?? "",
                    BackingDoc = backingDoc ?? "",
                    Tags = tagIds?.ToList() ?? [],
                }));
            if (ensureDocument && BackingDocumentConventions.IsVersionedMarkdownPath(updated.Card.BackingDoc))
            {
                await _cardDocuments.EnsureDocumentAsync(projectRoot, updated.Card);
            }
            var state = await _projects.LoadStateAsync(projectRoot);
            // Returns the card from the update result, not a lookup in the reloaded state as the
            // create methods do.
            return DashboardCardCommandResult.Refreshed(state, updated.Card);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not update card",
                $"Dodalu could not update '{card.Title}'.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// disposition and targetStageId are passed through unchanged. How they are used is decided by
    /// the request handler.
    /// </summary>
    public async Task<DashboardCardCommandResult> DeleteBucketAsync(
        string projectRoot,
        string bucketId,
        BucketChildDisposition disposition,
        string? targetStageId = null)
    {
        try
        {
            await _mediator.Send<DeleteBucketResult>(
                new DeleteBucketRequest(projectRoot, bucketId, disposition, targetStageId));
            var state = await _projects.LoadStateAsync(projectRoot);
            return DashboardCardCommandResult.Refreshed(state);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not delete bucket",
                $"Dodalu could not delete the bucket.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Sends the given list as the complete tag set; no merge happens here.
    /// </summary>
    public async Task<DashboardCardCommandResult> ReplaceTagsAsync(
        string projectRoot,
        IReadOnlyList<TagDefinition> tags)
    {
        try
        {
            await _mediator.Send<ReplaceTagsResult>(new ReplaceTagsRequest(projectRoot, tags));
            var state = await _projects.LoadStateAsync(projectRoot);
            return DashboardCardCommandResult.Refreshed(state);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not update tags",
                $"Dodalu could not update project tags.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Merges brand-new tags into the existing project tag list before a card save.
    /// Idempotent: if every tag is already present, no write occurs.
    /// </summary>
    private async Task EnsureTagsMergedAsync(
        string projectRoot,
        IReadOnlyList<TagDefinition>? newTags)
    {
        // Returns before any load or write when there is nothing to merge.
        if (newTags is null || newTags.Count == 0)
        {
            return;
        }

        // Loads a state only for this merge. The caller's later reload is a separate read that
        // picks up this write.
        var state = await _projects.LoadStateAsync(projectRoot);
        // Starts from copies of the stored tags, so adding to merged never changes state.Tags. The
        // count comparison below depends on that.
        var merged = state.Tags
            .Select(tag => new TagDefinition { Id = tag.Id, Title = tag.Title, Color = tag.Color })
            .ToList();
        foreach (var tag in newTags)
        {
            // A new tag is skipped when its id or its title matches an existing tag, ignoring
            // case. For example, with stored {Id "bug", Title "Bug"}, a new {Id "defect", Title
            // "BUG"} is dropped, and its color is not applied. A repeat inside newTags is also
            // dropped, because the first copy is already in merged.
            if (!merged.Any(item =>
                    string.Equals(item.Id, tag.Id, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.Title, tag.Title, StringComparison.OrdinalIgnoreCase)))
            {
                merged.Add(new TagDefinition { Id = tag.Id, Title = tag.Title, Color = tag.Color });
            }
        }

        // merged starts equal in size to state.Tags and only grows, so a larger count means at
        // least one tag was appended.
        if (merged.Count != state.Tags.Count)
        {
            await _mediator.Send<ReplaceTagsResult>(new ReplaceTagsRequest(projectRoot, merged));
        }
    }

    /// <summary>
    /// Moves one card to a stage, optionally placed before another card or at a given position. If
    /// the handler reports Moved false, it returns NoChange and skips the reload.
    /// </summary>
    public async Task<DashboardCardCommandResult> MoveCardStageAsync(
        string projectRoot,
        CardRecord card,
        string targetStage,
        string? beforeCardId = null,
        bool insertAtPosition = false)
    {
        try
        {
            var result = await _mediator.Send<MoveCardStageResult>(
                new MoveCardStageRequest(
                    projectRoot,
                    card.Id,
                    targetStage,
                    BeforeCardId: beforeCardId,
                    InsertAtPosition: insertAtPosition));
            if (!result.Moved)
            {
                return DashboardCardCommandResult.NoChange();
            }

            var state = await _projects.LoadStateAsync(projectRoot);
            return DashboardCardCommandResult.Refreshed(state);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not move card",
                $"Dodalu could not move '{card.Title}' to {targetStage}.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Moves several cards in one request with the same placement options. A moved count of zero or
    /// less gives NoChange without a reload.
    /// </summary>
    public async Task<DashboardCardCommandResult> MoveVisibleCardsAsync(
        string projectRoot,
        IReadOnlyList<string> cardIds,
        string targetStage,
        string? beforeCardId = null,
        bool insertAtPosition = false)
    {
        try
        {
            var result = await _mediator.Send<MoveCardsToStageResult>(
                new MoveCardsToStageRequest(
                    projectRoot,
                    cardIds,
                    targetStage,
                    beforeCardId,
                    insertAtPosition));
            if (result.MovedCount <= 0)
            {
                return DashboardCardCommandResult.NoChange();
            }

            var state = await _projects.LoadStateAsync(projectRoot);
            return DashboardCardCommandResult.Refreshed(state);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not move cards",
                $"Dodalu could not move the selected cards to {targetStage}.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Loads state first only to read the UsesCardArchive flag, then either archives or permanently
    /// deletes the single card. Either path returns NoChange when the handler reports zero
    /// affected.
    /// </summary>
    public async Task<DashboardCardCommandResult> RemoveCardAsync(
        string projectRoot,
        CardRecord card)
    {
        try
        {
            var state = await _projects.LoadStateAsync(projectRoot);
            if (state.Features.UsesCardArchive)
            {
                var archived = await _mediator.Send<ArchiveCardsResult>(
                    new ArchiveCardsRequest(projectRoot, [card.Id]));
                if (archived.ArchivedCount <= 0)
                {
                    return DashboardCardCommandResult.NoChange();
                }
            }
            else
            {
                var deleted = await _mediator.Send<DeleteCardsResult>(
                    new DeleteCardsRequest(projectRoot, [card.Id]));
                if (deleted.DeletedCount <= 0)
                {
                    return DashboardCardCommandResult.NoChange();
                }
            }

            // Loads again because the state read above was taken before the archive or delete.
            state = await _projects.LoadStateAsync(projectRoot);
            return DashboardCardCommandResult.Refreshed(state);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not remove card",
                $"Dodalu could not remove '{card.Title}'.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Always deletes permanently, whatever the archive feature flag says. It is used where the
    /// cards are meant to be removed for good.
    /// </summary>
    public async Task<DashboardCardCommandResult> DeleteCardsAsync(
        string projectRoot,
        IReadOnlyList<string> cardIds)
    {
        try
        {
            var deleted = await _mediator.Send<DeleteCardsResult>(
                new DeleteCardsRequest(projectRoot, cardIds));
            if (deleted.DeletedCount <= 0)
            {
                return DashboardCardCommandResult.NoChange();
            }

            var state = await _projects.LoadStateAsync(projectRoot);
            return DashboardCardCommandResult.Refreshed(state);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not delete cards",
                $"Dodalu could not delete the selected cards.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Same archive-or-delete choice as RemoveCardAsync, applied to a list of ids in a single
    /// request.
    /// </summary>
    public async Task<DashboardCardCommandResult> DeleteVisibleCardsAsync(
        string projectRoot,
        IReadOnlyList<string> cardIds)
    {
        try
        {
            var state = await _projects.LoadStateAsync(projectRoot);
            if (state.Features.UsesCardArchive)
            {
                var archived = await _mediator.Send<ArchiveCardsResult>(
                    new ArchiveCardsRequest(projectRoot, cardIds));
                if (archived.ArchivedCount <= 0)
                {
                    return DashboardCardCommandResult.NoChange();
                }
            }
            else
            {
                var deleted = await _mediator.Send<DeleteCardsResult>(
                    new DeleteCardsRequest(projectRoot, cardIds));
                if (deleted.DeletedCount <= 0)
                {
                    return DashboardCardCommandResult.NoChange();
                }
            }

            state = await _projects.LoadStateAsync(projectRoot);
            return DashboardCardCommandResult.Refreshed(state);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not remove cards",
                $"Dodalu could not remove the selected cards.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// addTagId and removeTagId are each optional and sent as given. A reported update count of
    /// zero or less returns NoChange.
    /// </summary>
    public async Task<DashboardCardCommandResult> AdjustSelectedCardTagsAsync(
        string projectRoot,
        IReadOnlyList<string> cardIds,
        string? addTagId,
        string? removeTagId)
    {
        try
        {
            var updated = await _mediator.Send<AdjustCardsTagsResult>(
                new AdjustCardsTagsRequest(projectRoot, cardIds, addTagId, removeTagId));
            if (updated.UpdatedCount <= 0)
            {
                return DashboardCardCommandResult.NoChange();
            }

            var state = await _projects.LoadStateAsync(projectRoot);
            return DashboardCardCommandResult.Refreshed(state);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not update tags",
                $"Dodalu could not update tags on the selected cards.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Sends the given stages as the complete stage list, then reloads.
    /// </summary>
    public async Task<DashboardCardCommandResult> ReplaceStagesAsync(
        string projectRoot,
        IReadOnlyList<StageDefinition> stages)
    {
        try
        {
            await _mediator.Send<ReplaceStagesResult>(new ReplaceStagesRequest(projectRoot, stages));
            var state = await _projects.LoadStateAsync(projectRoot);
            return DashboardCardCommandResult.Refreshed(state);
        }
        catch (Exception ex)
        {
            return DashboardCardCommandResult.Failed(
                "Could not update stages",
                $"Dodalu could not update board stages.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Trims the display name and falls back to a placeholder when it is null, empty or whitespace.
    /// For example, "  Alpha " gives the name "Alpha" and the title "Dodalu: Alpha".
    /// </summary>
    public static ProjectDashboardPresentation CreatePresentation(string displayName)
    {
        var resolvedName = string.IsNullOrWhiteSpace(displayName)
            ? "(Untitled project)"
            : displayName.Trim();
        return new ProjectDashboardPresentation(resolvedName, $"Dodalu: {resolvedName}");
    }
}
