/*
 * Converts between one in-memory board state and two stored records: a content record (project
 * identity, stages, tags, cards, effort options) and a look record (colors, widths, display
 * toggles, theme, seed data). Split normalizes the state and copies each field into the record
 * that owns it. Compose rebuilds the state by joining look entries for stages and tags onto
 * content entries by id, ignoring case, and fills in defaults where no look entry matches. Both
 * directions build new card records, tag lists and comment dictionaries rather than reusing the
 * input ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelmeRex.Dodalu.Core.Models;

/// <summary>
/// Splits the wide <see cref="DodaluState"/> working type into the two persisted
/// documents (content vs look) and composes them back. No I/O; no in-place side effects.
/// </summary>
public static class DodaluBoardComposition
{
    /// <summary>
    /// Requires a non-null state. The parameter is rebound to the normalized result, so every value
    /// read below is the normalized form, and both records describe the same normalized board.
    /// </summary>
    public static (DodaluContent Content, DodaluLook Look) Split(DodaluState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Normalizing first means stage, tag and card lists are copied in whatever order and shape
        // the board rules produce.
        state = DodaluBoardRules.Normalize(state);

        // Content is stamped with schema version 7. Display name and effort suffix are trimmed,
        // and a null becomes an empty string. Stages and tags keep only id, title and index here.
        // Their colors, widths and per-tag card visibility go to the look record. The three effort
        // display flags are not written to content by this method.
        var content = new DodaluContent
        {
            Comment = CloneComment(state.Comment),
            SchemaVersion = 7,
            ProjectId = state.ProjectId,
            DisplayName = state.DisplayName?.Trim() ?? "",
            CreatedUtc = state.CreatedUtc,
            SpecDocumentsDirectory = state.SpecDocumentsDirectory,
            UseCardArchive = state.Features.UseCardArchive,
            UseEffort = state.Features.UseEffort,
            AllowMcpEffortWrites = state.Features.AllowMcpEffortWrites,
            EffortSuffix = state.EffortSuffix?.Trim() ?? "",
            NextCardNumber = state.NextCardNumber,
            Stages = state.Stages.Select(stage => new ContentStage
            {
                Id = stage.Id,
                Title = stage.Title,
                Index = stage.Index
            }).ToList(),
            Tags = state.Tags.Select(tag => new ContentTag
            {
                Id = tag.Id,
                Title = tag.Title
            }).ToList(),
            Cards = state.Cards.Select(CloneCard).ToList()
        };

        // Look is stamped with schema version 1. A tag's ShowOnCards is kept only when it is
        // explicitly false: true and null are both stored as null. So a tag with ShowOnCards true
        // comes back from Compose as null. A blank or whitespace theme mode is stored as "system".
        var look = new DodaluLook
        {
            SchemaVersion = 1,
            ProjectId = state.ProjectId,
            Appearance = CloneAppearance(state.Appearance),
            SummaryDisplayLength = state.SummaryDisplayLength,
            Features = new LookFeatures
            {
                UseNumbers = state.Features.UseNumbers,
                ShowTagsOnCards = state.Features.ShowTagsOnCards,
                ShowAttachmentCount = state.Features.ShowAttachmentCount,
                ConfirmAttachmentCopies = state.Features.ConfirmAttachmentCopies,
                ConfirmAttachmentCopyOverMb = state.Features.ConfirmAttachmentCopyOverMb,
                ShowTagFilters = state.Features.ShowTagFilters,
                ShowBoardTagFilter = state.Features.ShowBoardTagFilter,
                UseSpecs = state.Features.UseSpecs,
                ShowStageBucketCardCounts = state.Features.ShowStageBucketCardCounts,
                ShowStageCardCounts = state.Features.ShowStageCardCounts,
                ShowBucketCardCounts = state.Features.ShowBucketCardCounts,
                UseColumnHeaderCardOps = state.Features.UseColumnHeaderCardOps,
                StageTitleOnOwnRow = state.Features.StageTitleOnOwnRow,
                CenterStageTitles = state.Features.CenterStageTitles,
                HideEmptyEffortBubbles = state.Features.HideEmptyEffortBubbles,
                ShowRemainingEffort = state.Features.ShowRemainingEffort,
                ShowSpentEffort = state.Features.ShowSpentEffort,
                ShowProjectPath = state.Features.ShowProjectPath,
                ShowUndoRedo = state.Features.ShowUndoRedo,
                SearchChrome = state.Features.SearchChrome,
                SearchIncludeSpecs = state.Features.SearchIncludeSpecs,
                ArchiveChrome = state.Features.ArchiveChrome,
                CoverImagePosition = state.Features.CoverImagePosition
            },
            Stages = state.Stages.Select(stage => new StageLook
            {
                Id = stage.Id,
                BackgroundColor = stage.BackgroundColor,
                Width = stage.Width
            }).ToList(),
            Tags = state.Tags.Select(tag => new TagLook
            {
                Id = tag.Id,
                Color = tag.Color,
                ShowOnCards = tag.ShowOnCards == false ? false : null
            }).ToList(),
            ThemeMode = string.IsNullOrWhiteSpace(state.ThemeMode) ? "system" : state.ThemeMode,
            UseSharedLook = state.UseSharedLook,
            SeedHash = state.SeedHash,
            SeedUpdatedUtc = state.SeedUpdatedUtc
        };

        // The two records are returned together so a caller can persist them separately.
        return (content, look);
    }

    /// <summary>
    /// Requires both records non-null. Content decides which stages, tags and cards exist and their
    /// order. Look only decorates entries whose ids match, and look entries with no matching
    /// content id are ignored.
    /// </summary>
    public static DodaluState Compose(DodaluContent content, DodaluLook look)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(look);

        var stageLookById = look.Stages
            .Where(stage => !string.IsNullOrWhiteSpace(stage.Id))
            .GroupBy(stage => stage.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Tag look entries follow the same rules: blank ids are dropped and the first
        // case-insensitive duplicate wins.
        var tagLookById = look.Tags
            .Where(tag => !string.IsNullOrWhiteSpace(tag.Id))
            .GroupBy(tag => tag.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // The content project id wins unless it is null, empty or whitespace. In that case the
        // look record's id is used.
        string projectId = string.IsNullOrWhiteSpace(content.ProjectId) ? look.ProjectId : content.ProjectId;

        // The rebuilt state carries schema version 5, separate from both record versions.
        // Card-archive and effort-write flags come from content, and all other display flags come
        // from the look record.
        var state = new DodaluState
        {
            Comment = CloneComment(content.Comment),
            SchemaVersion = 5,
            ProjectId = projectId,
            DisplayName = content.DisplayName?.Trim() ?? "",
            CreatedUtc = content.CreatedUtc,
            SpecDocumentsDirectory = content.SpecDocumentsDirectory,
            EffortSuffix = content.EffortSuffix?.Trim() ?? "",
            SummaryDisplayLength = look.SummaryDisplayLength,
            NextCardNumber = content.NextCardNumber,
            Appearance = CloneAppearance(look.Appearance),
            Features = new BoardFeatures
            {
                UseCardArchive = content.UseCardArchive,
                UseEffort = content.UseEffort,
                AllowMcpEffortWrites = content.AllowMcpEffortWrites,
                // Content still carries per-board effort display. Look effort display
                // wins when it is set; otherwise honor content.
                HideEmptyEffortBubbles = look.Features.HideEmptyEffortBubbles ?? content.HideEmptyEffortBubbles,
                ShowRemainingEffort = look.Features.ShowRemainingEffort ?? content.ShowRemainingEffort,
                ShowSpentEffort = look.Features.ShowSpentEffort ?? content.ShowSpentEffort,
                UseNumbers = look.Features.UseNumbers,
                ShowTagsOnCards = look.Features.ShowTagsOnCards,
                ShowAttachmentCount = look.Features.ShowAttachmentCount,
                ConfirmAttachmentCopies = look.Features.ConfirmAttachmentCopies,
                ConfirmAttachmentCopyOverMb = look.Features.ConfirmAttachmentCopyOverMb,
                ShowTagFilters = look.Features.ShowTagFilters,
                ShowBoardTagFilter = look.Features.ShowBoardTagFilter,
                UseSpecs = look.Features.UseSpecs,
                ShowStageBucketCardCounts = look.Features.ShowStageBucketCardCounts,
                ShowStageCardCounts = look.Features.ShowStageCardCounts,
                ShowBucketCardCounts = look.Features.ShowBucketCardCounts,
                UseColumnHeaderCardOps = look.Features.UseColumnHeaderCardOps,
                StageTitleOnOwnRow = look.Features.StageTitleOnOwnRow,
                CenterStageTitles = look.Features.CenterStageTitles,
                ShowProjectPath = look.Features.ShowProjectPath,
                ShowUndoRedo = look.Features.ShowUndoRedo,
                SearchChrome = look.Features.SearchChrome,
                SearchIncludeSpecs = look.Features.SearchIncludeSpecs,
                ArchiveChrome = look.Features.ArchiveChrome,
                CoverImagePosition = look.Features.CoverImagePosition
            },
            Stages = content.Stages.Select(stage =>
            {
                // When no look entry matches, stageLook stays null, so the stage gets the default
                // background "#2b3340" and width 1.
                stageLookById.TryGetValue(stage.Id, out var stageLook);
                return new StageDefinition
                {
                    Id = stage.Id,
                    Title = stage.Title,
                    Index = stage.Index,
                    BackgroundColor = stageLook?.BackgroundColor ?? "#2b3340",
                    Width = stageLook?.Width ?? 1
                };
            }).ToList(),
            Tags = content.Tags.Select(tag =>
            {
                // A tag without a look entry gets color "#64b5f6" and a null ShowOnCards. A null
                // value is also what Split stores for any value other than false.
                tagLookById.TryGetValue(tag.Id, out var tagLook);
                return new TagDefinition
                {
                    Id = tag.Id,
                    Title = tag.Title,
                    Color = tagLook?.Color ?? "#64b5f6",
                    ShowOnCards = tagLook?.ShowOnCards
                };
            }).ToList(),
            Cards = content.Cards.Select(CloneCard).ToList(),
            ThemeMode = string.IsNullOrWhiteSpace(look.ThemeMode) ? "system" : look.ThemeMode,
            UseSharedLook = look.UseSharedLook,
            SeedHash = look.SeedHash,
            SeedUpdatedUtc = look.SeedUpdatedUtc
        };

        // The composed state goes through the same normalization as Split's input, so loading and
        // saving apply one set of board rules.
        return DodaluBoardRules.Normalize(state);
    }

    /// <summary>
    /// Copies a card into a new record. A null tag list becomes an empty list, and an existing one
    /// is copied into a new list. A null or empty attachment list is stored as null. The parent and
    /// each attachment go through their own Clone methods.
    /// </summary>
    private static CardRecord CloneCard(CardRecord card) => new()
    {
        Id = card.Id,
        Title = card.Title,
        Kind = card.Kind,
        Parent = card.Parent?.Clone(),
        Stage = card.Stage,
        Index = card.Index,
        Summary = card.Summary,
        Tags = card.Tags?.ToList() ?? [],
        BackingDoc = card.BackingDoc,
        IsArchived = card.IsArchived,
        ArchivedAtUtc = card.ArchivedAtUtc,
        Attachments = card.Attachments is { Count: > 0 }
            ? card.Attachments.Select(a => a.Clone()).ToList()
            : null
    };

    /// <summary>
    /// Delegates entirely to BoardAppearance.Clone, so any copying depth is decided there.
    /// </summary>
    private static BoardAppearance CloneAppearance(BoardAppearance appearance) => appearance.Clone();

    /// <summary>
    /// The string fields are copied directly. The field dictionary is rebuilt with the same
    /// entries, so adding or removing keys on one side does not change the other.
    /// </summary>
    private static StateComment CloneComment(StateComment comment) => new()
    {
        WhatThisIs = comment.WhatThisIs,
        HowDodaluUsesIt = comment.HowDodaluUsesIt,
        CardStorage = comment.CardStorage,
        CardRecordFields = new Dictionary<string, string>(comment.CardRecordFields)
    };
}
