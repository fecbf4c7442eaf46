/*
 * Repairs, queries and rearranges a board state made of stages, tags and cards. Normalize fills in
 * missing collections and feature flags, canonicalizes stage and tag ids and colors, migrates card
 * parents and cleans attachments and tag references, all in place on the instance passed in. Most
 * public queries call Normalize first, so reading a board can also repair it. Cards form a
 * two-level tree: each card's Parent names a stage or a bucket card, and buckets sit only in
 * stages. Siblings are ordered by Index, then title, then id, and the mutating methods renumber
 * the affected siblings to 10, 20, 30 and so on.
 */
using System.Text.RegularExpressions;

namespace VelmeRex.Dodalu.Core.Models;

public static class DodaluBoardRules
{
    /// <summary>
    /// Lowercase letters and digits in runs joined by single hyphens: "to-do" and "v2" match, while
    /// "To-Do", "a--b", "-a" and "a-" do not.
    /// </summary>
    private static readonly Regex KebabId = new("^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A '#' followed by exactly 6 or 8 hex digits in either case, so "#1a2B3c" and "#1a2b3cff"
    /// match but "#abc" does not.
    /// </summary>
    private static readonly Regex HexColor = new("^#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Brings any stored state up to the current shape and returns it; a non-null argument is
    /// changed in place and returned as the same instance, so callers may ignore the result.
    /// </summary>
    public static DodaluState Normalize(DodaluState state)
    {
        // A null state is replaced by a fresh default, and that new object exists only in the
        // return value.
        state ??= DodaluState.CreateDefault();
        state.Stages ??= [];
        state.Tags ??= [];
        state.Cards ??= [];
        state.Appearance ??= BoardAppearance.CreateDefault();
        state.Features ??= BoardFeatures.CreateDefault();
        state.ProjectId = state.ProjectId?.Trim() ?? "";
        state.SpecDocumentsDirectory = NormalizeSpecDocumentsDirectory(state.SpecDocumentsDirectory);
        state.SummaryDisplayLength = NormalizeSummaryDisplayLength(state.SummaryDisplayLength);
        // Only unset (null) flags get defaults; a flag stored as false stays false.
        state.Features.UseCardArchive ??= true;
        state.Features.UseNumbers ??= true;
        state.Features.UseSpecs ??= true;
        state.Features.UseColumnHeaderCardOps ??= true;
        state.Features.ShowTagsOnCards ??= true;
        state.Features.ShowAttachmentCount ??= true;
        state.Features.ConfirmAttachmentCopies ??= true;
        // ConfirmAttachmentCopies was already defaulted to true above, so the 1,000,000 MB
        // threshold, which is never reached in practice, applies only when confirmations were
        // explicitly turned off.
        state.Features.ConfirmAttachmentCopyOverMb ??= state.Features.ConfirmAttachmentCopies == false ? 1_000_000 : 25;
        // Negative thresholds fall back to 25 MB; zero is kept.
        if (state.Features.ConfirmAttachmentCopyOverMb is < 0)
            state.Features.ConfirmAttachmentCopyOverMb = 25;
        // ShowBoardTagFilter is derived before ShowTagFilters gets its own default, so an explicit
        // ShowTagFilters=false is still carried into it; swapping these two lines would lose that.
        state.Features.ShowBoardTagFilter ??= state.Features.ShowTagFilters ?? true;
        state.Features.ShowTagFilters ??= true;
        // The split stage and bucket count flags inherit from the older combined flag when unset.
        state.Features.ShowStageCardCounts ??= state.Features.ShowStageBucketCardCounts ?? true;
        state.Features.ShowBucketCardCounts ??= state.Features.ShowStageBucketCardCounts ?? true;
        // The combined flag is recomputed as true only when neither split flag is false:
        // stage=true, bucket=false gives false.
        state.Features.ShowStageBucketCardCounts = !(state.Features.ShowStageCardCounts == false || state.Features.ShowBucketCardCounts == false);
        state.Features.StageTitleOnOwnRow ??= true;
        state.Features.CenterStageTitles ??= false;
        state.Features.UseEffort ??= false;
        state.Features.AllowMcpEffortWrites ??= false;
        state.Features.HideEmptyEffortBubbles ??= false;
        state.Features.ShowRemainingEffort ??= true;
        state.Features.ShowSpentEffort ??= false;
        state.Features.ShowProjectPath ??= true;
        state.Features.ShowUndoRedo ??= true;
        state.Features.SearchChrome = BoardSearchChrome.Normalize(state.Features.SearchChrome);
        state.Features.SearchIncludeSpecs ??= false;
        state.Features.ArchiveChrome = BoardArchiveChrome.Normalize(state.Features.ArchiveChrome);
        state.Features.CoverImagePosition = BoardCoverImagePosition.Normalize(state.Features.CoverImagePosition);
        state.EffortSuffix = state.EffortSuffix?.Trim() ?? "";
        // Every normalized state is stamped as schema version 5, whatever version it was loaded
        // with.
        state.SchemaVersion = 5;

        // A board always ends up with at least one stage; an empty list is replaced by the default
        // stages.
        if (state.Stages.Count == 0)
            state.Stages = DodaluState.CreateDefault().Stages;

        foreach (var stage in state.Stages)
        {
            // The id is derived while the title is still untrimmed; NormalizeStageId trims the
            // title itself, so the order does not change the result.
            stage.Id = NormalizeStageId(stage.Id, stage.Title);
            stage.Title = stage.Title?.Trim() ?? "";
            stage.BackgroundColor = NormalizeColor(stage.BackgroundColor, "#2b3340");
            stage.Width = NormalizeStageWidth(stage.Width);
        }
        // Deduplication runs after all ids are normalized, so ids that only collide once they are
        // lowercased or rebuilt from titles are also made unique.
        DeduplicateStageIds(state.Stages);

        foreach (var tag in state.Tags)
        {
            tag.Id = NormalizeTagId(tag.Id, tag.Title);
            // Tag titles are capped at 24 characters.
            tag.Title = Truncate(tag.Title?.Trim() ?? "", 24);
            tag.Color = NormalizeColor(tag.Color, "#64b5f6");
        }
        DeduplicateTagIds(state.Tags);

        // For optional appearance colors an empty string means unset, and invalid values are also
        // reduced to "".
        state.Appearance.BackgroundColor = NormalizeOptionalColor(state.Appearance.BackgroundColor);
        state.Appearance.CardBackgroundColor = NormalizeOptionalColor(state.Appearance.CardBackgroundColor);
        state.Appearance.CardForegroundColor = NormalizeOptionalColor(state.Appearance.CardForegroundColor);
        state.Appearance.SelectionColor = NormalizeOptionalColor(state.Appearance.SelectionColor);
        state.Appearance.SelectionForegroundColor = NormalizeOptionalColor(state.Appearance.SelectionForegroundColor);
        state.Appearance.BucketColor = NormalizeOptionalColor(state.Appearance.BucketColor);
        state.Appearance.BucketForegroundColor = NormalizeOptionalColor(state.Appearance.BucketForegroundColor);
        state.Appearance.BucketCardColor = NormalizeOptionalColor(state.Appearance.BucketCardColor);
        state.Appearance.BucketCardForegroundColor = NormalizeOptionalColor(state.Appearance.BucketCardForegroundColor);
        state.Appearance.WallpaperMode = WallpaperModes.Normalize(state.Appearance.WallpaperMode);
        state.Appearance.ColumnOpacity = BoardAppearance.NormalizeColumnOpacity(state.Appearance.ColumnOpacity);
        // Blank wallpaper paths become null; others are trimmed and use forward slashes.
        if (string.IsNullOrWhiteSpace(state.Appearance.WallpaperFile))
            state.Appearance.WallpaperFile = null;
        else
            state.Appearance.WallpaperFile = state.Appearance.WallpaperFile.Trim().Replace('\\', '/');

        // The stage with the lowest Index is where cards without a usable parent are placed;
        // "to-do" is used only if the stage list is empty.
        var fallbackStage = state.Stages.OrderBy(stage => stage.Index).Select(stage => stage.Id).FirstOrDefault() ?? "to-do";
        // Both lookups are case-insensitive, so a card that references "BUG" is matched to a tag
        // stored as "bug" and rewritten with the stored casing.
        var tagIds = state.Tags.Select(tag => tag.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws on duplicate keys; DeduplicateTagIds above has already made tag ids
        // unique case-insensitively.
        var tagIdMap = state.Tags.ToDictionary(tag => tag.Id, tag => tag.Id, StringComparer.OrdinalIgnoreCase);
        // Blank ids are skipped and the first card wins for each id, so duplicate card ids cannot
        // make this throw.
        var cardsById = state.Cards
            .Where(card => !string.IsNullOrWhiteSpace(card.Id))
            .GroupBy(card => card.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Collects the ids of cards that any card names as its bucket parent, read before parents
        // are migrated; such cards are promoted to buckets below even if their Kind says
        // otherwise.
        var bucketIds = state.Cards
            .Select(card => card.Parent)
            .Where(parent => parent != null
                && string.Equals(parent.Type, "bucket", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(parent.Id))
            .Select(parent => parent!.Id.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var card in state.Cards)
        {
            card.Tags ??= [];
            card.Title = Truncate(card.Title?.Trim() ?? "", 80);
            if (bucketIds.Contains(card.Id))
                card.Kind = "bucket";
            // Kind collapses to exactly "bucket" or "card".
            card.Kind = NormalizeKind(card.Kind);
            // The legacy Stage field is folded into Parent here and then cleared on the next line.
            card.Parent = MigrateParent(card, fallbackStage, cardsById);
            card.Stage = null;
            // Buckets carry no summary, backing document or attachments.
            if (IsBucket(card))
            {
                card.Summary = null;
                card.BackingDoc = null;
                card.Attachments = null;
            }
            else
            {
                card.Summary = string.IsNullOrWhiteSpace(card.Summary) ? null : card.Summary.Trim();
                card.Attachments = NormalizeAttachments(card.Attachments);
            }
            // Tag references are filtered to known tags, deduplicated, given canonical casing and
            // capped at 12.
            card.Tags = NormalizeCardTagIds(card.Tags, tagIds, tagIdMap);
        }
        CardIds.EnsureCounter(state);
        // The comment is reset to the default on every normalization.
        state.Comment = StateComment.CreateDefault();

        return state;
    }

    /// <summary>
    /// Normalizes first, which mutates the state, and then collects human-readable problems; an
    /// empty list means nothing was found.
    /// </summary>
    public static List<string> Validate(DodaluState state)
    {
        state = Normalize(state);
        var findings = new List<string>();
        var stageIds = state.Stages.Select(stage => stage.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Tracks card ids already seen, ignoring case, so every repeat of an id is reported.
        var cardIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var stage in state.Stages)
        {
            if (string.IsNullOrWhiteSpace(stage.Id))
                findings.Add("A stage is missing id.");
            else if (!KebabId.IsMatch(stage.Id))
                findings.Add($"Stage id '{stage.Id}' must be kebab-case.");
            if (!HexColor.IsMatch(stage.BackgroundColor))
                findings.Add($"Stage '{stage.Id}' has invalid background color '{stage.BackgroundColor}'.");
        }
        foreach (var tag in state.Tags)
        {
            if (string.IsNullOrWhiteSpace(tag.Id))
                findings.Add("A tag is missing id.");
            else if (!KebabId.IsMatch(tag.Id))
                findings.Add($"Tag id '{tag.Id}' must be kebab-case.");
            if (!HexColor.IsMatch(tag.Color))
                findings.Add($"Tag '{tag.Id}' has invalid color '{tag.Color}'.");
        }
        AddOptionalColorFinding(findings, "background", state.Appearance.BackgroundColor);
        AddOptionalColorFinding(findings, "card background", state.Appearance.CardBackgroundColor);
        AddOptionalColorFinding(findings, "card foreground", state.Appearance.CardForegroundColor);
        AddOptionalColorFinding(findings, "selection", state.Appearance.SelectionColor);
        AddOptionalColorFinding(findings, "selection foreground", state.Appearance.SelectionForegroundColor);
        AddOptionalColorFinding(findings, "open bucket background", state.Appearance.BucketColor);
        AddOptionalColorFinding(findings, "open bucket foreground", state.Appearance.BucketForegroundColor);
        AddOptionalColorFinding(findings, "bucket card background", state.Appearance.BucketCardColor);
        AddOptionalColorFinding(findings, "bucket card foreground", state.Appearance.BucketCardForegroundColor);
        if (!WallpaperModes.IsValid(state.Appearance.WallpaperMode))
            findings.Add($"Wallpaper mode '{state.Appearance.WallpaperMode}' is invalid.");
        // As in Normalize, the first card per id wins, so duplicate ids are reported instead of
        // causing an exception.
        var cardsById = state.Cards
            .Where(card => !string.IsNullOrWhiteSpace(card.Id))
            .GroupBy(card => card.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var card in state.Cards)
        {
            if (string.IsNullOrWhiteSpace(card.Id))
                findings.Add("A card is missing id.");
            else
            {
                if (!cardIds.Add(card.Id))
                    findings.Add($"Duplicate card id '{card.Id}'.");
                if (string.IsNullOrWhiteSpace(card.Title))
                    findings.Add($"Card '{card.Id}' is missing title.");
                else if (card.Title.Length > 80)
                    findings.Add($"Card '{card.Id}' title exceeds {80} characters.");
                // Parent checks run only for cards that have an id.
                ValidateParent(card, stageIds, cardsById, findings);
            }
        }
        return findings;
    }

    /// <summary>
    /// Stage ids are compared ignoring case; an unknown stage throws InvalidOperationException.
    /// </summary>
    public static void EnsureStageExists(DodaluState state, string stage)
    {
        state = Normalize(state);
        if (!state.Stages.Any(item => string.Equals(item.Id, stage, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Unknown stage '{stage}'.");
    }

    /// <summary>
    /// Returns the first card whose id matches ignoring case, or throws InvalidOperationException.
    /// </summary>
    public static CardRecord FindCard(DodaluState state, string id)
    {
        state = Normalize(state);
        return state.Cards.FirstOrDefault(card => string.Equals(card.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Card '{id}' was not found.");
    }

    public static bool IsBucket(CardRecord card) =>
        string.Equals(card.Kind, "bucket", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Archived cards are never top level, and neither is a card with no parent.
    /// </summary>
    public static bool IsTopLevelInStage(CardRecord card, string stageId) =>
        !card.IsArchived && (card.Parent?.IsStage(stageId) ?? false);

    /// <summary>
    /// Resolves the stage a card is shown in without normalizing: a stage parent gives its id; any
    /// other parent is looked up as a card and that card's stage parent is used; otherwise the
    /// first stage by Index is returned, or "to-do" when there are no stages. For a card in bucket
    /// "b-1" whose parent is stage "doing", the result is "doing".
    /// </summary>
    public static string GetParentStageId(DodaluState state, CardRecord card)
    {
        ArgumentNullException.ThrowIfNull(card);
        if (card.Parent?.Type == null || string.IsNullOrWhiteSpace(card.Parent.Id))
            return state.Stages.OrderBy(stage => stage.Index).Select(stage => stage.Id).FirstOrDefault() ?? "to-do";
        if (string.Equals(card.Parent.Type, "stage", StringComparison.OrdinalIgnoreCase))
            return card.Parent.Id;
        var bucket = state.Cards.FirstOrDefault(item => string.Equals(item.Id, card.Parent.Id, StringComparison.OrdinalIgnoreCase));
        if (bucket?.Parent is { } bucketParent
            && string.Equals(bucketParent.Type, "stage", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(bucketParent.Id))
        {
            return bucketParent.Id;
        }
        return state.Stages.OrderBy(stage => stage.Index).Select(stage => stage.Id).FirstOrDefault() ?? "to-do";
    }

    /// <summary>
    /// The result is lazy and is evaluated against state.Cards only when it is enumerated.
    /// </summary>
    public static IEnumerable<CardRecord> TopLevelInStage(DodaluState state, string stageId)
    {
        state = Normalize(state);
        return state.Cards.Where(card => IsTopLevelInStage(card, stageId));
    }

    public static IEnumerable<CardRecord> ActiveChildren(DodaluState state, string bucketId)
    {
        state = Normalize(state);
        return state.Cards.Where(card => !card.IsArchived && (card.Parent?.IsBucket(bucketId) ?? false));
    }

    public static int ActiveChildCount(DodaluState state, string bucketId) =>
        ActiveChildren(state, bucketId).Count();

    /// <summary>
    /// Clears the legacy Stage field so that Parent alone records where the card sits.
    /// </summary>
    public static void SetParentStage(CardRecord card, string stageId)
    {
        ArgumentNullException.ThrowIfNull(card);
        card.Parent = CardParent.ForStage(stageId);
        card.Stage = null;
    }

    public static void SetParentBucket(CardRecord card, string bucketId)
    {
        ArgumentNullException.ThrowIfNull(card);
        card.Parent = CardParent.ForBucket(bucketId);
        card.Stage = null;
    }

    public static int NextOrder(DodaluState state, string stage)
    {
        return NextOrder(state, CardParent.ForStage(stage));
    }

    /// <summary>
    /// Returns one slot past the highest Index among active siblings: with siblings at 10, 20 and
    /// 30 the result is 40; with no siblings it is 0 + 10 = 10. Archived cards do not count.
    /// </summary>
    public static int NextOrder(DodaluState state, CardParent parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        state = Normalize(state);
        return state.Cards
            .Where(card => !card.IsArchived && (card.Parent?.EqualsParent(parent) ?? false))
            .Select(card => card.Index)
            .DefaultIfEmpty(0)
            .Max() + 10;
    }

    public static IEnumerable<CardRecord> ActiveCards(DodaluState state)
    {
        state = Normalize(state);
        return state.Cards.Where(card => !card.IsArchived);
    }

    public static IEnumerable<CardRecord> ArchivedCards(DodaluState state)
    {
        state = Normalize(state);
        return state.Cards.Where(card => card.IsArchived);
    }

    public static bool MoveCardBefore(DodaluState state, CardRecord card, string targetStage, string? beforeCardId)
    {
        ArgumentNullException.ThrowIfNull(card);
        return MoveCardsBefore(state, [card.Id], targetStage, beforeCardId);
    }

    public static bool MoveCardsBefore(DodaluState state, IReadOnlyList<string> cardIdsInOrder, string targetStage, string? beforeCardId)
    {
        // Checks that the stage exists before the move; an unknown stage throws.
        EnsureStageExists(state, targetStage);
        return MoveCardsBefore(state, cardIdsInOrder, CardParent.ForStage(targetStage), beforeCardId);
    }

    /// <summary>
    /// Places the listed cards, in the order given, directly before beforeCardId among the target's
    /// active children, or at the end. It returns false when nothing usable was listed or the order
    /// would not change, and true after changing the cards.
    /// </summary>
    public static bool MoveCardsBefore(DodaluState state, IReadOnlyList<string> cardIdsInOrder, CardParent targetParent, string? beforeCardId)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(cardIdsInOrder);
        ArgumentNullException.ThrowIfNull(targetParent);
        // This check normalizes the state as a side effect, whether it goes through
        // EnsureStageExists or FindCard.
        EnsureParentExists(state, targetParent);

        // Requires card ids that are unique ignoring case; ToDictionary throws on a duplicate.
        var byId = state.Cards.ToDictionary(card => card.Id, StringComparer.OrdinalIgnoreCase);
        var movingCards = new List<CardRecord>();
        var movedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var cardId in cardIdsInOrder)
        {
            // Blank, unknown and repeated ids are skipped, and the caller's order is kept for the
            // rest.
            if (string.IsNullOrWhiteSpace(cardId) || !byId.TryGetValue(cardId.Trim(), out var card) || !movedIds.Add(card.Id))
                continue;
            movingCards.Add(card);
        }

        if (movingCards.Count == 0)
            return false;

        // Rejected before any card is changed, so a failed call leaves the state as it was.
        if (string.Equals(targetParent.Type, "bucket", StringComparison.OrdinalIgnoreCase)
            && movingCards.Any(IsBucket))
            throw new InvalidOperationException("Buckets cannot be placed inside buckets.");

        // The current sibling order, which already includes any moving cards that are children of
        // the target.
        var siblingIds = state.Cards
            .Where(card => !card.IsArchived && (card.Parent?.EqualsParent(targetParent) ?? false))
            .OrderBy(card => card.Index)
            .ThenBy(card => card.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(card => card.Id, StringComparer.OrdinalIgnoreCase)
            .Select(card => card.Id)
            .ToList();
        // If the anchor is itself being moved, the next sibling after it that is not moving
        // becomes the anchor.
        var resolvedBefore = ResolveBeforeCardIdExcluding(siblingIds, beforeCardId, movedIds);
        // With siblings A, B, C, D, moving [B, D] before C gives insertion A, C and insertAt 1, so
        // the new order is A, B, D, C.
        var insertion = siblingIds.Where(id => !movedIds.Contains(id)).ToList();
        // With no anchor, or an anchor that is not a remaining sibling, the cards are appended.
        var insertAt = insertion.Count;
        if (!string.IsNullOrWhiteSpace(resolvedBefore))
        {
            var index = insertion.FindIndex(id => string.Equals(id, resolvedBefore, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                insertAt = index;
        }

        var newOrder = insertion.ToList();
        newOrder.InsertRange(insertAt, movingCards.Select(card => card.Id));
        // A no-op is detected only when every moving card is already an active child of the target
        // and the resulting id sequence matches the current one. For example, moving [B] before B
        // resolves the anchor to C and rebuilds A, B, C, D unchanged.
        if (movingCards.All(card => !card.IsArchived && (card.Parent?.EqualsParent(targetParent) ?? false))
            && siblingIds.Count == newOrder.Count
            && siblingIds.Zip(newOrder, (left, right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase)).All(same => same))
        {
            return false;
        }

        // Built from the non-moving siblings, with the moving cards then inserted at insertAt in
        // caller order.
        var activeCards = insertion.Select(id => byId[id]).ToList();
        for (var offset = 0; offset < movingCards.Count; offset++)
        {
            var card = movingCards[offset];
            if (IsBucket(card) && string.Equals(targetParent.Type, "bucket", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Buckets cannot be placed inside buckets.");
            card.Parent = targetParent.Clone();
            card.Stage = null;
            // Moving a card always unarchives it.
            card.IsArchived = false;
            card.ArchivedAtUtc = null;
            activeCards.Insert(insertAt + offset, card);
        }

        // Only the target's children are renumbered to 10, 20, 30; siblings left behind at the
        // source keep their old Index values.
        for (var position = 0; position < activeCards.Count; position++)
            activeCards[position].Index = (position + 1) * 10;
        return true;
    }

    /// <summary>
    /// Maps a requested anchor to a sibling that will still be in place after the moving cards are
    /// taken out.
    /// </summary>
    private static string? ResolveBeforeCardIdExcluding(
        IReadOnlyList<string> stageCardIdsInOrder,
        string? beforeCardId,
        ISet<string> excludeIds)
    {
        if (string.IsNullOrWhiteSpace(beforeCardId))
            return null;
        // An anchor that is not being moved is returned even if it is not a sibling; the caller
        // then fails to find it and appends.
        if (!excludeIds.Contains(beforeCardId))
            return beforeCardId;

        var startIndex = -1;
        for (var index = 0; index < stageCardIdsInOrder.Count; index++)
        {
            if (string.Equals(stageCardIdsInOrder[index], beforeCardId, StringComparison.OrdinalIgnoreCase))
            {
                startIndex = index;
                break;
            }
        }

        // An excluded anchor that is not among the siblings yields null, which means append.
        if (startIndex < 0)
            return null;

        for (var index = startIndex + 1; index < stageCardIdsInOrder.Count; index++)
        {
            var candidate = stageCardIdsInOrder[index];
            if (!excludeIds.Contains(candidate))
                return candidate;
        }

        return null;
    }

    public static string? FindNextCardIdInStage(DodaluState state, string stage, string cardId)
    {
        return FindNextCardIdAmongSiblings(state, CardParent.ForStage(stage), cardId);
    }

    /// <summary>
    /// Returns the id of the active sibling after cardId in display order, or null when cardId is
    /// absent or last.
    /// </summary>
    public static string? FindNextCardIdAmongSiblings(DodaluState state, CardParent parent, string cardId)
    {
        state = Normalize(state);
        var siblingIds = state.Cards
            .Where(card => !card.IsArchived && (card.Parent?.EqualsParent(parent) ?? false))
            .OrderBy(card => card.Index)
            .ThenBy(card => card.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(card => card.Id, StringComparer.OrdinalIgnoreCase)
            .Select(card => card.Id)
            .ToList();
        var index = siblingIds.FindIndex(id => string.Equals(id, cardId, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index >= siblingIds.Count - 1)
            return null;
        return siblingIds[index + 1];
    }

    /// <summary>
    /// Keeps a relative, forward-slash path with no leading or trailing slashes: "/docs/specs/"
    /// becomes "docs/specs". Blank input, paths under ".dodalu", any "..", rooted paths and any
    /// colon all give the default.
    /// </summary>
    public static string NormalizeSpecDocumentsDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "docs/dodalu/cards";
        var cleaned = path.Trim().Replace('\\', '/').Trim('/');
        if (string.IsNullOrWhiteSpace(cleaned)
            || cleaned.StartsWith(".dodalu", StringComparison.OrdinalIgnoreCase)
            || cleaned.Contains("..", StringComparison.Ordinal)
            || Path.IsPathRooted(cleaned)
            || cleaned.Contains(':', StringComparison.Ordinal))
        {
            return "docs/dodalu/cards";
        }
        return cleaned;
    }

    /// <summary>
    /// Zero or negative gives 160; other values are clamped to 20..2000, so 5 becomes 20 and 5000
    /// becomes 2000.
    /// </summary>
    public static int NormalizeSummaryDisplayLength(int length)
    {
        if (length <= 0)
            return 160;
        return Math.Clamp(length, 20, 2000);
    }

    /// <summary>
    /// Lowercases the directory name, turns every non-letter, non-digit character into a hyphen and
    /// collapses hyphen runs: "My App (v2)" becomes "my-app--v2-" and then "my-app-v2".
    /// char.IsLetterOrDigit accepts non-ASCII letters, so the result may not match KebabId.
    /// </summary>
    public static string CreateProjectId(string projectRoot)
    {
        var name = new DirectoryInfo(projectRoot).Name.Trim().ToLowerInvariant();
        var safe = new string(name.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
        var collapsed = string.Join('-', safe.Split('-', StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(collapsed) ? "project" : collapsed;
    }

    /// <summary>
    /// Same slug rules as CreateProjectId; the fallback is used for a blank title or a title that
    /// leaves no letters or digits, and is returned as given.
    /// </summary>
    public static string KebabFileName(string title, string fallback = "card")
    {
        var normalized = (string.IsNullOrWhiteSpace(title) ? fallback : title).Trim().ToLowerInvariant();
        var safe = new string(normalized.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
        var collapsed = string.Join('-', safe.Split('-', StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(collapsed) ? fallback : collapsed;
    }

    /// <summary>
    /// A stored id is kept, lowercased, if it is valid kebab-case; otherwise the id is rebuilt from
    /// the title. For example, id "Done!" with title "Ready To Ship" gives "ready-to-ship", and a
    /// blank title gives "stage".
    /// </summary>
    public static string NormalizeStageId(string? id, string title)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            var normalized = id.Trim().ToLowerInvariant();
            if (KebabId.IsMatch(normalized))
                return normalized;
        }
        var source = string.IsNullOrWhiteSpace(title) ? "stage" : title.Trim().ToLowerInvariant();
        var safe = new string(source.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
        var collapsed = string.Join('-', safe.Split('-', StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(collapsed) ? "stage" : collapsed;
    }

    /// <summary>
    /// Same rules as NormalizeStageId, with "tag" as the fallback.
    /// </summary>
    public static string NormalizeTagId(string? id, string title)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            var normalized = id.Trim().ToLowerInvariant();
            if (KebabId.IsMatch(normalized))
                return normalized;
        }
        var source = string.IsNullOrWhiteSpace(title) ? "tag" : title.Trim().ToLowerInvariant();
        var safe = new string(source.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
        var collapsed = string.Join('-', safe.Split('-', StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(collapsed) ? "tag" : collapsed;
    }

    /// <summary>First palette swatch not already used by another label, else rotate by the number of used colors.</summary>
    public static string PickUniqueTagColor(IEnumerable<string?> usedColors)
    {
        // Used colors are compared trimmed and ignoring case, and blank entries are ignored.
        var used = usedColors
            .Where(color => !string.IsNullOrWhiteSpace(color))
            .Select(color => color!.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var swatch in TagColorPalette.Swatches)
        {
            if (!used.Contains(swatch))
                return swatch;
        }
        // When every swatch is taken, the count of distinct used colors picks one: with a
        // five-swatch palette and 7 used colors, swatch 7 % 5 = 2 is returned.
        return TagColorPalette.Swatches[used.Count % TagColorPalette.Swatches.Length];
    }

    /// <summary>
    /// Null input gives null, and so does a list that ends up empty; callers must treat null as "no
    /// attachments".
    /// </summary>
    public static List<CardAttachment>? NormalizeAttachments(IEnumerable<CardAttachment>? attachments)
    {
        if (attachments == null)
            return null;
        var normalized = new List<CardAttachment>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var attachment in attachments)
        {
            if (attachment == null || string.IsNullOrWhiteSpace(attachment.Path))
                continue;
            var path = BackingDocumentConventions.NormalizePath(attachment.Path);
            // Drops paths that climb out through a leading "../" or an inner "/../", rooted paths,
            // and anything under ".dodalu/".
            if (path.StartsWith("../", StringComparison.Ordinal) || path.Contains("/../", StringComparison.Ordinal)
                || Path.IsPathRooted(path) || path.StartsWith(".dodalu/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Duplicates are compared by normalized path ignoring case, and the first occurrence
            // is kept.
            if (!seen.Add(path))
                continue;
            // Source is lowercased; null stays null and any value other than paste, drop, browse
            // or link becomes "drop".
            var source = string.IsNullOrWhiteSpace(attachment.Source) ? null : attachment.Source.Trim().ToLowerInvariant();
            if (source is not null and not "paste" and not "drop" and not "browse" and not "link")
                source = "drop";
            normalized.Add(new CardAttachment
            {
                Path = path,
                Source = source,
                AddedUtc = attachment.AddedUtc,
                ShowOnFace = attachment.ShowOnFace && IsAttachmentImagePath(path)
            });
        }
        // At most one attachment stays on the card face, the first flagged one in list order.
        var faceSeen = false;
        foreach (var attachment in normalized)
        {
            if (!attachment.ShowOnFace)
                continue;
            if (faceSeen)
                attachment.ShowOnFace = false;
            else
                faceSeen = true;
        }
        return normalized.Count == 0 ? null : normalized;
    }

    private static readonly HashSet<string> AttachmentImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"
    };

    /// <summary>
    /// The extension check ignores case, so "shot.PNG" counts as an image.
    /// </summary>
    private static bool IsAttachmentImagePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        return AttachmentImageExtensions.Contains(Path.GetExtension(path));
    }

    /// <summary>
    /// Keeps the known, non-blank tag ids in input order, drops repeats ignoring case, rewrites
    /// each to its canonical id when a map is given, and stops after 12.
    /// </summary>
    public static List<string> NormalizeCardTagIds(
        IEnumerable<string>? tagIds,
        IReadOnlyCollection<string> knownTagIds,
        IReadOnlyDictionary<string, string>? canonicalIds = null)
    {
        // A HashSet passed in is reused with whatever comparer it was built with; Normalize passes
        // a case-insensitive one.
        var known = knownTagIds as HashSet<string> ?? knownTagIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalized = new List<string>();
        foreach (var raw in tagIds ?? [])
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            var id = raw.Trim();
            if (!known.Contains(id) || !seen.Add(id))
                continue;
            normalized.Add(canonicalIds is not null && canonicalIds.TryGetValue(id, out var canonicalId)
                ? canonicalId
                : id);
            if (normalized.Count >= 12)
                break;
        }
        return normalized;
    }

    /// <summary>
    /// Null or empty input is returned unchanged; longer strings are cut to maxLength UTF-16 code
    /// units.
    /// </summary>
    public static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            return value;
        return value[..maxLength];
    }

    /// <summary>
    /// Returns the trimmed color when it is valid hex, otherwise the fallback.
    /// </summary>
    public static string NormalizeColor(string? color, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(color) && HexColor.IsMatch(color.Trim()))
            return color.Trim();
        return fallback;
    }

    /// <summary>
    /// Blank and invalid colors both come back as "", meaning unset.
    /// </summary>
    public static string NormalizeOptionalColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
            return "";
        return NormalizeColor(color, "");
    }

    /// <summary>
    /// Blank colors count as unset and are not reported.
    /// </summary>
    private static void AddOptionalColorFinding(List<string> findings, string label, string? color)
    {
        if (!string.IsNullOrWhiteSpace(color) && !HexColor.IsMatch(color))
            findings.Add($"Board {label} color '{color}' is invalid.");
    }

    /// <summary>
    /// Widths outside 1..3, including 0 and negatives, become 1.
    /// </summary>
    public static int NormalizeStageWidth(int width)
    {
        return width is < 1 or > 3
            ? 1
            : width;
    }

    private static void DeduplicateStageIds(List<StageDefinition> stages)
    {
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var stage in stages)
        {
            var baseId = stage.Id;
            var candidate = baseId;
            var suffix = 2;
            while (!unique.Add(candidate))
            {
                candidate = $"{baseId}-{suffix}";
                suffix++;
            }
            stage.Id = candidate;
        }
    }

    /// <summary>
    /// Same suffixing scheme as DeduplicateStageIds, applied to tags.
    /// </summary>
    private static void DeduplicateTagIds(List<TagDefinition> tags)
    {
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tag in tags)
        {
            var baseId = tag.Id;
            var candidate = baseId;
            var suffix = 2;
            while (!unique.Add(candidate))
            {
                candidate = $"{baseId}-{suffix}";
                suffix++;
            }
            tag.Id = candidate;
        }
    }

    /// <summary>
    /// Creates a bucket in the first member's stage and moves the listed cards into it in caller
    /// order, numbered 10, 20, 30 and unarchived. It returns the new bucket, which has already been
    /// added to state.Cards.
    /// </summary>
    public static CardRecord PutCardsInBucket(
        DodaluState state,
        IReadOnlyList<string> cardIds,
        string title,
        IReadOnlyList<string>? tags)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(cardIds);
        if (string.IsNullOrWhiteSpace(title))
            throw new InvalidOperationException("Bucket title is required.");

        // Requires card ids that are unique ignoring case; ToDictionary throws otherwise.
        var byId = state.Cards.ToDictionary(card => card.Id, StringComparer.OrdinalIgnoreCase);
        var orderedMembers = new List<CardRecord>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var cardId in cardIds)
        {
            if (string.IsNullOrWhiteSpace(cardId))
                continue;
            if (!byId.TryGetValue(cardId.Trim(), out var card))
                continue;
            if (!seen.Add(card.Id))
                continue;
            // Validation finishes before anything is created, so this throw leaves the state
            // unchanged.
            if (IsBucket(card))
                throw new InvalidOperationException("Put In Bucket cannot include a bucket.");
            orderedMembers.Add(card);
        }

        if (orderedMembers.Count == 0)
            throw new InvalidOperationException("Put In Bucket requires at least one card.");

        // The target stage comes from the first listed card, or from its bucket's stage when it is
        // inside a bucket.
        var stageId = GetParentStageId(state, orderedMembers[0]);
        EnsureStageExists(state, stageId);

        // The bucket takes the first member's slot: that card's Index if it sits directly in the
        // stage, otherwise its current bucket's Index, otherwise its own Index.
        var firstIndex = orderedMembers[0].Parent?.IsStage(stageId) ?? false
            ? orderedMembers[0].Index
            : (byId.TryGetValue(orderedMembers[0].Parent?.Id ?? "", out var firstParent)
                ? firstParent.Index
                : orderedMembers[0].Index);

        // After RenumberSiblings the bucket sorts at that Index, with ties broken by title and
        // then id.
        var bucket = new CardRecord
        {
            Id = CardIds.AllocateNextId(state),
            Title = Truncate(title.Trim(), 80),
            Kind = "bucket",
            Parent = CardParent.ForStage(stageId),
            Index = firstIndex
        };
        TagAssignment.ApplyToCard(state, bucket, tags);
        state.Cards.Add(bucket);

        for (var position = 0; position < orderedMembers.Count; position++)
        {
            var member = orderedMembers[position];
            SetParentBucket(member, bucket.Id);
            member.Index = (position + 1) * 10;
            member.IsArchived = false;
            member.ArchivedAtUtc = null;
        }

        // The stage is renumbered because the first member left it and the bucket was added.
        RenumberSiblings(state, CardParent.ForStage(stageId));
        return bucket;
    }

    /// <summary>
    /// Removes a bucket after dealing with all of its children, archived ones included. With no
    /// children the disposition is never checked.
    /// </summary>
    public static void DeleteBucket(DodaluState state, string bucketId, BucketChildDisposition disposition, string? targetStageId)
    {
        ArgumentNullException.ThrowIfNull(state);
        var bucket = FindCard(state, bucketId);
        if (!IsBucket(bucket))
            throw new InvalidOperationException($"Card '{bucketId}' is not a bucket.");

        // Read before the bucket is removed, because the stage can no longer be found from the
        // bucket afterwards.
        var returnStageId = GetParentStageId(state, bucket);
        var children = state.Cards.Where(card => card.Parent?.IsBucket(bucket.Id) ?? false).ToList();
        if (children.Count > 0)
        {
            switch (disposition)
            {
                // Children keep their archived flag but are re-parented to the target stage, which
                // is then renumbered.
                case BucketChildDisposition.MoveToStage:
                    if (string.IsNullOrWhiteSpace(targetStageId))
                        throw new InvalidOperationException("A target stage is required.");
                    EnsureStageExists(state, targetStageId);
                    foreach (var child in children)
                        SetParentStage(child, targetStageId);
                    RenumberSiblings(state, CardParent.ForStage(targetStageId));
                    break;
                // Children not yet archived are stamped with one shared time; all are re-parented
                // to the bucket's stage so none still points at the deleted bucket.
                case BucketChildDisposition.Archive:
                    var archivedAt = DateTimeOffset.UtcNow;
                    foreach (var child in children)
                    {
                        if (!child.IsArchived)
                        {
                            child.IsArchived = true;
                            child.ArchivedAtUtc = archivedAt;
                        }
                        SetParentStage(child, returnStageId);
                    }
                    break;
                // Children are removed from the board outright.
                case BucketChildDisposition.Delete:
                    var childIds = children.Select(child => child.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    state.Cards.RemoveAll(card => childIds.Contains(card.Id));
                    break;
                default:
                    throw new InvalidOperationException($"Unknown bucket disposition '{disposition}'.");
            }
        }

        state.Cards.RemoveAll(card => string.Equals(card.Id, bucket.Id, StringComparison.OrdinalIgnoreCase));
        // The bucket's former stage is renumbered to close the gap it left.
        RenumberSiblings(state, CardParent.ForStage(returnStageId));
    }

    /// <summary>
    /// Renumbers active children of the parent to 10, 20, 30 in display order; archived children
    /// keep their Index.
    /// </summary>
    public static void RenumberSiblings(DodaluState state, CardParent parent)
    {
        var siblings = state.Cards
            .Where(card => !card.IsArchived && (card.Parent?.EqualsParent(parent) ?? false))
            .OrderBy(card => card.Index)
            .ThenBy(card => card.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(card => card.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        for (var slot = 0; slot < siblings.Count; slot++)
            siblings[slot].Index = (slot + 1) * 10;
    }

    /// <summary>
    /// Returns the requested ids in input order, each bucket followed by its children (archived
    /// ones included) in list order, with each id listed once. Input [B1, C], where B1 holds X and
    /// Y, gives [B1, X, Y, C]. Unknown and blank ids are skipped.
    /// </summary>
    public static IReadOnlyList<string> ExpandBucketCascadeIds(DodaluState state, IEnumerable<string> cardIds)
    {
        // Requires card ids that are unique ignoring case; ToDictionary throws otherwise.
        var cardsById = state.Cards.ToDictionary(card => card.Id, StringComparer.OrdinalIgnoreCase);
        var ordered = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in cardIds)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            if (!cardsById.TryGetValue(raw.Trim(), out var card))
                continue;
            if (seen.Add(card.Id))
                ordered.Add(card.Id);
            if (!IsBucket(card))
                continue;
            foreach (var child in state.Cards.Where(item => item.Parent?.IsBucket(card.Id) ?? false))
            {
                if (!seen.Add(child.Id))
                    continue;
                ordered.Add(child.Id);
            }
        }
        return ordered;
    }

    public static string NormalizeKind(string? kind)
    {
        return string.Equals(kind, "bucket", StringComparison.OrdinalIgnoreCase)
            ? "bucket"
            : "card";
    }

    /// <summary>
    /// A complete parent is kept but changed in place: its type becomes "bucket" or "stage", so any
    /// other type is read as a stage, and its id is trimmed. A card with no complete parent is
    /// placed in its legacy Stage, or in defaultStage.
    /// </summary>
    private static CardParent MigrateParent(CardRecord card, string defaultStage, IReadOnlyDictionary<string, CardRecord> cardsById)
    {
        var parent = card.Parent;
        if (parent is { } existingParent && !string.IsNullOrWhiteSpace(existingParent.Type) && !string.IsNullOrWhiteSpace(existingParent.Id))
        {
            existingParent.Type = string.Equals(existingParent.Type, "bucket", StringComparison.OrdinalIgnoreCase)
                ? "bucket"
                : "stage";
            existingParent.Id = existingParent.Id.Trim();
            // A bucket nested in a bucket is lifted to that outer bucket's stage, or to the
            // default stage when the outer bucket is unknown.
            if (IsBucket(card) && string.Equals(existingParent.Type, "bucket", StringComparison.OrdinalIgnoreCase))
            {
                var resolvedStage = cardsById.TryGetValue(existingParent.Id, out var bucket)
                    ? GetParentStageIdFromParent(bucket, defaultStage)
                    : defaultStage;
                return CardParent.ForStage(resolvedStage);
            }
            return existingParent;
        }

        var stageId = string.IsNullOrWhiteSpace(card.Stage) ? defaultStage : card.Stage.Trim();
        return CardParent.ForStage(stageId);
    }

    /// <summary>
    /// Looks only one level up: the card's stage parent, then its legacy Stage field, then the
    /// default.
    /// </summary>
    private static string GetParentStageIdFromParent(CardRecord card, string defaultStage)
    {
        var parent = card.Parent;
        if (parent != null && string.Equals(parent.Type, "stage", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(parent.Id))
        {
            return parent.Id;
        }
        return string.IsNullOrWhiteSpace(card.Stage) ? defaultStage : card.Stage.Trim();
    }

    /// <summary>
    /// A stage parent must name an existing stage; a bucket parent must name an existing card whose
    /// kind is bucket; anything else throws. Both lookups normalize the state.
    /// </summary>
    private static void EnsureParentExists(DodaluState state, CardParent parent)
    {
        if (string.Equals(parent.Type, "stage", StringComparison.OrdinalIgnoreCase))
        {
            EnsureStageExists(state, parent.Id);
            return;
        }
        if (!string.Equals(parent.Type, "bucket", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(parent.Id))
        {
            throw new InvalidOperationException("A card parent must be a stage or a bucket.");
        }
        var bucket = FindCard(state, parent.Id);
        if (!IsBucket(bucket))
            throw new InvalidOperationException($"Card '{parent.Id}' is not a bucket.");
    }

    /// <summary>
    /// Buckets must sit in a known stage, cards may sit in a stage or in an existing bucket, and
    /// archived cards may refer to stages that no longer exist without being reported.
    /// </summary>
    private static void ValidateParent(
        CardRecord card,
        HashSet<string> stageIds,
        IReadOnlyDictionary<string, CardRecord> cardsById,
        List<string> findings)
    {
        if (card.Parent == null || string.IsNullOrWhiteSpace(card.Parent.Type) || string.IsNullOrWhiteSpace(card.Parent.Id))
        {
            findings.Add($"Card '{card.Id}' is missing parent.");
            return;
        }

        var type = card.Parent.Type;
        if (IsBucket(card))
        {
            if (!string.Equals(type, "stage", StringComparison.OrdinalIgnoreCase))
                findings.Add($"Bucket '{card.Id}' must parent to a stage.");
            else if (!card.IsArchived && !stageIds.Contains(card.Parent.Id))
                findings.Add($"Bucket '{card.Id}' has unknown stage '{card.Parent.Id}'.");
            return;
        }

        if (string.Equals(type, "stage", StringComparison.OrdinalIgnoreCase))
        {
            if (!card.IsArchived && !stageIds.Contains(card.Parent.Id))
                findings.Add($"Card '{card.Id}' has unknown stage '{card.Parent.Id}'.");
            return;
        }

        if (!string.Equals(type, "bucket", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add($"Card '{card.Id}' has unknown parent type '{type}'.");
            return;
        }

        // The archived state is not considered here, so an archived card whose bucket has been
        // removed is still reported.
        if (!cardsById.TryGetValue(card.Parent.Id, out var bucket) || !IsBucket(bucket))
            findings.Add($"Card '{card.Id}' parents to missing bucket '{card.Parent.Id}'.");
    }
}
