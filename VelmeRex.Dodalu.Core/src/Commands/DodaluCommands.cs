/*
 * Each handler checks the request, then changes one project's board through the store's
 * UpdateStateAsync callback and unwraps the Result of the Save or NoChange value the callback
 * returns. The callback gets the loaded board, changes it in place and picks Save or NoChange.
 * ValidateBoardHandler is the exception: it reads through LoadStateAsync and changes nothing.
 * UpdateBoardAppearanceHandler sets an undo coalesce key on the store before it starts its update.
 * Tag replacement rebuilds tag ids first and only then recomputes every card's tag list against
 * them.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

/// <summary>
/// Replaces the board's whole tag list with the requested one. Tag ids are made unique and card tag
/// lists are brought in line with the new ids.
/// </summary>
public sealed class ReplaceTagsHandler(DodaluBoardStore store)
    : IRequestHandler<ReplaceTagsRequest, ReplaceTagsResult>
{
    public async Task<ReplaceTagsResult> Handle(ReplaceTagsRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentNullException.ThrowIfNull(request.Tags);

        return (await store.UpdateStateAsync(request.ProjectRoot, board =>
        {
            // Each tag is normalized before the blank-title filter runs. Titles are trimmed and
            // cut to 24 characters, and a missing color falls back to "#64b5f6". A tag whose title
            // is null or whitespace is dropped here, even though an id was already computed for
            // it.
            var tags = request.Tags.Select(tag => new TagDefinition
            {
                Id = DodaluBoardRules.NormalizeTagId(tag.Id, tag.Title),
                Title = DodaluBoardRules.Truncate(tag.Title?.Trim() ?? "", 24),
                Color = DodaluBoardRules.NormalizeColor(tag.Color, "#64b5f6"),
                // Preserve the explicit "force hidden" flag (false); anything
                // else is cleared.
                ShowOnCards = tag.ShowOnCards == false ? false : null
            }).Where(tag => !string.IsNullOrWhiteSpace(tag.Title)).ToList();

            // Ids are compared ignoring case, so "Bug" and "bug" count as the same id.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var normalized = new List<TagDefinition>();
            foreach (var tag in tags)
            {
                var baseId = tag.Id;
                var candidate = baseId;
                var suffix = 2;
                // Add fails while the candidate is taken, so a numeric suffix starting at 2 is
                // tried. For ids "bug", "Bug", "bug" the results are "bug", "Bug-2" and "bug-3";
                // the third skips "bug-2" because it matches "Bug-2" ignoring case.
                while (!used.Add(candidate))
                {
                    candidate = $"{baseId}-{suffix}";
                    suffix++;
                }
                tag.Id = candidate;
                normalized.Add(tag);
            }

            // The valid-id set and the rename map are built only after deduplication, so they hold
            // the final suffixed ids.
            var validIds = normalized.Select(tag => tag.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Every id maps to itself; the map is keyed ignoring case like the valid-id set.
            var renames = normalized.ToDictionary(tag => tag.Id, tag => tag.Id,
                StringComparer.OrdinalIgnoreCase);
            foreach (var card in board.Cards)
                card.Tags = DodaluBoardRules.NormalizeCardTagIds(card.Tags, validIds, renames);

            // Cards are updated before the tag list is swapped, and the result is always saved,
            // even when nothing differs.
            board.Tags = normalized;
            return DodaluBoardUpdate<ReplaceTagsResult>.Save(new ReplaceTagsResult(true, normalized));
        }, cancellationToken)).Result;
    }
}
/// <summary>
/// Replaces the board appearance from the request and tags the update with the "look:appearance"
/// undo coalesce key.
/// </summary>
public sealed class UpdateBoardAppearanceHandler(DodaluBoardStore store)
    : IRequestHandler<UpdateBoardAppearanceRequest, UpdateBoardAppearanceResult>
{
    public async Task<UpdateBoardAppearanceResult> Handle(UpdateBoardAppearanceRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentNullException.ThrowIfNull(request.Appearance);

        // Adjacent look changes share one undo coalesce key.
        store.SetNextUndoCoalesceKey("look:appearance");
        // The coalesce key is set on the store before UpdateStateAsync is called, so it is already
        // in place when this update runs.
        return (await store.UpdateStateAsync(request.ProjectRoot, board =>
        {
            // A new object is built from the request alone, so any field the request leaves empty
            // is not carried over from the old appearance. The wallpaper path is trimmed and its
            // backslashes become forward slashes, so " img\bg.png " is stored as "img/bg.png". A
            // blank path is stored as null.
            board.Appearance = new BoardAppearance
            {
                BackgroundColor = DodaluBoardRules.NormalizeOptionalColor(request.Appearance.BackgroundColor),
                CardBackgroundColor = DodaluBoardRules.NormalizeOptionalColor(request.Appearance.CardBackgroundColor),
                CardForegroundColor = DodaluBoardRules.NormalizeOptionalColor(request.Appearance.CardForegroundColor),
                SelectionColor = DodaluBoardRules.NormalizeOptionalColor(request.Appearance.SelectionColor),
                SelectionForegroundColor = DodaluBoardRules.NormalizeOptionalColor(request.Appearance.SelectionForegroundColor),
                ChangeSelectedCardColors = request.Appearance.ChangeSelectedCardColors,
                BucketColor = DodaluBoardRules.NormalizeOptionalColor(request.Appearance.BucketColor),
                BucketForegroundColor = DodaluBoardRules.NormalizeOptionalColor(request.Appearance.BucketForegroundColor),
                BucketCardColor = DodaluBoardRules.NormalizeOptionalColor(request.Appearance.BucketCardColor),
                BucketCardForegroundColor = DodaluBoardRules.NormalizeOptionalColor(request.Appearance.BucketCardForegroundColor),
                WallpaperFile = string.IsNullOrWhiteSpace(request.Appearance.WallpaperFile)
                    ? null : request.Appearance.WallpaperFile.Trim().Replace('\\', '/'),
                WallpaperMode = WallpaperModes.Normalize(request.Appearance.WallpaperMode),
                ColumnOpacity = BoardAppearance.NormalizeColumnOpacity(request.Appearance.ColumnOpacity)
            };
            return DodaluBoardUpdate<UpdateBoardAppearanceResult>.Save(
                new UpdateBoardAppearanceResult(true, board.Appearance));
        }, cancellationToken)).Result;
    }
}

/// <summary>
/// Applies spec-directory, summary-length and effort-suffix preferences and returns the values that
/// were stored.
/// </summary>
public sealed class UpdateBoardPreferencesHandler(DodaluBoardStore store)
    : IRequestHandler<UpdateBoardPreferencesRequest, UpdateBoardPreferencesResult>
{
    public async Task<UpdateBoardPreferencesResult> Handle(UpdateBoardPreferencesRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);

        return (await store.UpdateStateAsync(request.ProjectRoot, board =>
        {
            board.SpecDocumentsDirectory =
                DodaluBoardRules.NormalizeSpecDocumentsDirectory(request.SpecDocumentsDirectory);
            board.SummaryDisplayLength =
                DodaluBoardRules.NormalizeSummaryDisplayLength(request.SummaryDisplayLength);
            // A null suffix keeps the current value. A whitespace-only suffix trims to "" and
            // clears it.
            if (request.EffortSuffix is not null)
                board.EffortSuffix = request.EffortSuffix.Trim();
            return DodaluBoardUpdate<UpdateBoardPreferencesResult>.Save(new UpdateBoardPreferencesResult(true,
                board.SpecDocumentsDirectory, board.SummaryDisplayLength, board.EffortSuffix));
        }, cancellationToken)).Result;
    }
}
/// <summary>
/// Replaces all board feature flags, filling each flag the request leaves null with a fixed
/// default.
/// </summary>
public sealed class UpdateBoardFeaturesHandler(DodaluBoardStore store)
    : IRequestHandler<UpdateBoardFeaturesRequest, UpdateBoardFeaturesResult>
{
    public async Task<UpdateBoardFeaturesResult> Handle(UpdateBoardFeaturesRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentNullException.ThrowIfNull(request.Features);

        // Most flags default to true when null. CenterStageTitles, UseEffort,
        // AllowMcpEffortWrites, HideEmptyEffortBubbles, ShowSpentEffort and SearchIncludeSpecs
        // default to false.
        return (await store.UpdateStateAsync(request.ProjectRoot, board =>
        {
            // ConfirmAttachmentCopyOverMb defaults to 1000000 when ConfirmAttachmentCopies is
            // explicitly false, otherwise to 25. ShowBoardTagFilter falls back to ShowTagFilters.
            // The stage and bucket counts each fall back to the combined
            // ShowStageBucketCardCounts. The combined flag is recomputed from both: ?? binds
            // tighter than ?:, so it is true only if the resolved stage and bucket values are both
            // true. For example, stage true and bucket false gives false.
            board.Features = new BoardFeatures
            {
                UseCardArchive = request.Features.UseCardArchive ?? true,
                UseNumbers = request.Features.UseNumbers ?? true,
                ShowTagsOnCards = request.Features.ShowTagsOnCards ?? true,
                ShowAttachmentCount = request.Features.ShowAttachmentCount ?? true,
                ConfirmAttachmentCopies = request.Features.ConfirmAttachmentCopies ?? true,
                ConfirmAttachmentCopyOverMb = request.Features.ConfirmAttachmentCopyOverMb
                    ?? (request.Features.ConfirmAttachmentCopies == false ? 1000000 : 25),
                ShowTagFilters = request.Features.ShowTagFilters ?? true,
                ShowBoardTagFilter = request.Features.ShowBoardTagFilter
                    ?? request.Features.ShowTagFilters ?? true,
                UseSpecs = request.Features.UseSpecs ?? true,
                ShowStageCardCounts = request.Features.ShowStageCardCounts
                    ?? request.Features.ShowStageBucketCardCounts ?? true,
                ShowBucketCardCounts = request.Features.ShowBucketCardCounts
                    ?? request.Features.ShowStageBucketCardCounts ?? true,
                ShowStageBucketCardCounts = request.Features.ShowStageCardCounts
                    ?? request.Features.ShowStageBucketCardCounts ?? true
                    ? request.Features.ShowBucketCardCounts
                        ?? request.Features.ShowStageBucketCardCounts ?? true
                    : false,
                UseColumnHeaderCardOps = request.Features.UseColumnHeaderCardOps ?? true,
                StageTitleOnOwnRow = request.Features.StageTitleOnOwnRow ?? true,
                CenterStageTitles = request.Features.CenterStageTitles ?? false,
                UseEffort = request.Features.UseEffort ?? false,
                AllowMcpEffortWrites = request.Features.AllowMcpEffortWrites ?? false,
                HideEmptyEffortBubbles = request.Features.HideEmptyEffortBubbles ?? false,
                ShowRemainingEffort = request.Features.ShowRemainingEffort ?? true,
                ShowSpentEffort = request.Features.ShowSpentEffort ?? false,
                ShowProjectPath = request.Features.ShowProjectPath ?? true,
                ShowUndoRedo = request.Features.ShowUndoRedo ?? true,
                SearchChrome = BoardSearchChrome.Normalize(request.Features.SearchChrome),
                SearchIncludeSpecs = request.Features.SearchIncludeSpecs ?? false,
                ArchiveChrome = BoardArchiveChrome.Normalize(request.Features.ArchiveChrome),
                CoverImagePosition = BoardCoverImagePosition.Normalize(request.Features.CoverImagePosition)
            };
            return DodaluBoardUpdate<UpdateBoardFeaturesResult>.Save(new UpdateBoardFeaturesResult(true, board.Features));
        }, cancellationToken)).Result;
    }
}
/// <summary>
/// Reads the board and reports its rule violations without saving anything.
/// </summary>
public sealed class ValidateBoardHandler(DodaluBoardStore store)
    : IRequestHandler<ValidateBoardRequest, ValidateBoardResult>
{
    public async Task<ValidateBoardResult> Handle(ValidateBoardRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        var board = await store.LoadStateAsync(request.ProjectRoot, cancellationToken);
        var issues = DodaluBoardRules.Validate(board);
        // The board is valid exactly when the issue list is empty.
        return new ValidateBoardResult(issues.Count == 0, issues.Count, issues);
    }
}
/// <summary>
/// Adds one tag to and/or removes one tag from a set of cards, and reports which cards actually
/// changed.
/// </summary>
public sealed class AdjustCardsTagsHandler(DodaluBoardStore store)
    : IRequestHandler<AdjustCardsTagsRequest, AdjustCardsTagsResult>
{
    public async Task<AdjustCardsTagsResult> Handle(AdjustCardsTagsRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentNullException.ThrowIfNull(request.CardIds);

        // Blank ids are dropped, and the rest are trimmed and de-duplicated ignoring case, so a
        // card named twice is processed once.
        var cardIds = request.CardIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Only a single add tag id and a single remove tag id are supported. They are not trimmed
        // here.
        var addTags = string.IsNullOrWhiteSpace(request.AddTagId) ? null : new List<string> { request.AddTagId! };
        var removeTags = string.IsNullOrWhiteSpace(request.RemoveTagId) ? null : new List<string> { request.RemoveTagId! };
        // With no cards or no tag operation, the handler returns zero without calling the store at
        // all.
        if (cardIds.Count == 0 || (addTags is null && removeTags is null))
            return new AdjustCardsTagsResult(0, Array.Empty<string>());

        return (await store.UpdateStateAsync(request.ProjectRoot, board =>
        {
            // Lookup ignores case, which requires card ids on the board to be unique ignoring
            // case, or ToDictionary throws.
            var cardsById = board.Cards.ToDictionary(card => card.Id, StringComparer.OrdinalIgnoreCase);
            var changedIds = new List<string>();
            foreach (var cardId in cardIds)
            {
                // Ids with no matching card are skipped without error.
                if (!cardsById.TryGetValue(cardId, out var card))
                    continue;
                var before = TagSnapshot(card);
                TagAssignment.ApplyToCard(board, card,
                    tags: null, addTags: addTags, removeTags: removeTags);
                // A card counts as changed only if its ordered tag list differs from the snapshot
                // taken before the tag change.
                if (!string.Equals(before, TagSnapshot(card), StringComparison.Ordinal))
                    changedIds.Add(card.Id);
            }

            // NoChange is returned when no card changed, so a no-op is not saved.
            if (changedIds.Count == 0)
                return DodaluBoardUpdate<AdjustCardsTagsResult>.NoChange(
                    new AdjustCardsTagsResult(0, Array.Empty<string>()));
            return DodaluBoardUpdate<AdjustCardsTagsResult>.Save(
                new AdjustCardsTagsResult(changedIds.Count, changedIds));
        }, cancellationToken)).Result;
    }

    private static string TagSnapshot(CardRecord card) =>
        string.Join('\u001F', card.Tags ?? new List<string>());
}
/// <summary>
/// Marks the requested cards, plus any ids the bucket cascade adds, as archived.
/// </summary>
public sealed class ArchiveCardsHandler(DodaluBoardStore store)
    : IRequestHandler<ArchiveCardsRequest, ArchiveCardsResult>
{
    public async Task<ArchiveCardsResult> Handle(ArchiveCardsRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentNullException.ThrowIfNull(request.CardIds);

        // Ids are trimmed and collected ignoring case, and blank ids are dropped.
        var ids = request.CardIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (ids.Count == 0)
            return new ArchiveCardsResult(0, Array.Empty<string>());

        return (await store.UpdateStateAsync(request.ProjectRoot, board =>
        {
            // The requested ids are expanded by the board's bucket cascade rule before any card is
            // matched.
            var cascadeIds = DodaluBoardRules.ExpandBucketCascadeIds(board, ids)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var archivedIds = new List<string>();
            // One timestamp is shared by every card archived in this call.
            var now = DateTimeOffset.UtcNow;
            foreach (var card in board.Cards)
            {
                if (!cascadeIds.Contains(card.Id))
                    continue;
                // Cards that are already archived keep their original ArchivedAtUtc and are not
                // reported.
                if (card.IsArchived)
                    continue;
                card.IsArchived = true;
                card.ArchivedAtUtc = now;
                archivedIds.Add(card.Id);
            }

            // If nothing was newly archived, NoChange is returned and the board is not saved.
            if (archivedIds.Count == 0)
                return DodaluBoardUpdate<ArchiveCardsResult>.NoChange(
                    new ArchiveCardsResult(0, Array.Empty<string>()));
            return DodaluBoardUpdate<ArchiveCardsResult>.Save(
                new ArchiveCardsResult(archivedIds.Count, archivedIds));
        }, cancellationToken)).Result;
    }
}
