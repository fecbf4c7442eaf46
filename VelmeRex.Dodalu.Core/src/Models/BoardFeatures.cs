/*
 * Holds a board's feature switches as nullable values, so an unset flag can be told apart from an
 * explicit choice. Read-only getters, left out of JSON, turn each flag into its effective on/off
 * state. BoardFeatures is the full set used on the working board. LookFeatures is the nullable
 * share kept in the look file, where even the placement strings may be null. The three placement
 * classes each fix a default and pass values through one shared helper that trims, lowercases and
 * falls back to that default on blank input.
 */
using System.Text.Json.Serialization;

namespace VelmeRex.Dodalu.Core.Models;

/// <summary>
/// Board feature flags. A null flag is unset and takes its default in
/// <see cref="DodaluBoardRules.Normalize"/>; the computed <c>Uses…</c>/<c>Shows…</c> getters read
/// a flag with that same default and are never stored.
/// </summary>
public sealed class BoardFeatures
{
    public bool? UseCardArchive { get; set; }
    public bool? UseNumbers { get; set; }
    public bool? ShowTagsOnCards { get; set; }
    public bool? ShowAttachmentCount { get; set; }
    public bool? ConfirmAttachmentCopies { get; set; }
    /// <summary>
    /// A megabyte threshold with no computed getter here; the raw nullable is all that is stored.
    /// </summary>
    public int? ConfirmAttachmentCopyOverMb { get; set; }
    public bool? ShowTagFilters { get; set; }
    public bool? ShowBoardTagFilter { get; set; }
    public bool? UseSpecs { get; set; }
    public bool? ShowStageBucketCardCounts { get; set; }
    public bool? ShowStageCardCounts { get; set; }
    public bool? ShowBucketCardCounts { get; set; }
    public bool? UseColumnHeaderCardOps { get; set; }
    public bool? StageTitleOnOwnRow { get; set; }
    public bool? CenterStageTitles { get; set; }
    public bool? UseEffort { get; set; }
    public bool? AllowMcpEffortWrites { get; set; }
    public bool? HideEmptyEffortBubbles { get; set; }
    public bool? ShowRemainingEffort { get; set; }
    public bool? ShowSpentEffort { get; set; }
    public bool? ShowProjectPath { get; set; }
    public bool? ShowUndoRedo { get; set; }
    /// <summary>
    /// Unlike the flags, the three placement strings are non-nullable and start at their default.
    /// The setter does not normalize, so stored text keeps its case and spacing until a Normalize
    /// call.
    /// </summary>
    public string SearchChrome { get; set; } = BoardSearchChrome.Default;
    public bool? SearchIncludeSpecs { get; set; }
    public string ArchiveChrome { get; set; } = BoardArchiveChrome.Default;
    public string CoverImagePosition { get; set; } = BoardCoverImagePosition.Default;

    /// <summary>
    /// Default-on flags are tested with != false and default-off flags with == true, so null lands
    /// on the default: UseCardArchive null gives UsesCardArchive true, while UseEffort null gives
    /// UsesEffort false. Flags without a getter, such as ShowBoardTagFilter or ShowProjectPath, are
    /// read raw.
    /// </summary>
    [JsonIgnore] public bool UsesCardArchive => UseCardArchive != false;
    [JsonIgnore] public bool UsesNumbers => UseNumbers != false;
    [JsonIgnore] public bool UsesSpecs => UseSpecs != false;
    [JsonIgnore] public bool UsesColumnHeaderCardOps => UseColumnHeaderCardOps != false;
    [JsonIgnore] public bool UsesEffort => UseEffort == true;
    [JsonIgnore] public bool AllowsMcpEffortWrites => AllowMcpEffortWrites == true;
    [JsonIgnore] public bool CentersStageTitles => CenterStageTitles == true;
    /// <summary>
    /// Own-row titles default to on while centring defaults to off, so with both unset a title
    /// reads as on its own row and not centred.
    /// </summary>
    [JsonIgnore] public bool PutsStageTitleOnOwnRow => StageTitleOnOwnRow != false;
    [JsonIgnore] public bool HidesEmptyEffortBubbles => HideEmptyEffortBubbles == true;
    [JsonIgnore] public bool ShowsTagsOnCards => ShowTagsOnCards != false;
    [JsonIgnore] public bool ShowsAttachmentCount => ShowAttachmentCount != false;
    [JsonIgnore] public bool ShowsTagFilters => ShowTagFilters != false;
    [JsonIgnore] public bool ShowsStageCardCounts => ShowStageCardCounts != false;
    [JsonIgnore] public bool ShowsBucketCardCounts => ShowBucketCardCounts != false;
    /// <summary>
    /// Remaining effort defaults to shown and spent effort to hidden.
    /// </summary>
    [JsonIgnore] public bool ShowsRemainingEffort => ShowRemainingEffort != false;
    [JsonIgnore] public bool ShowsSpentEffort => ShowSpentEffort == true;

    public static BoardFeatures CreateDefault() => new();

    /// <summary>
    /// Every member is a value type or a string, so the shallow copy shares nothing mutable with
    /// its source.
    /// </summary>
    public BoardFeatures Clone() => (BoardFeatures)MemberwiseClone();
}

/// <summary>
/// The look file's share of the feature flags: all of them except the archive, effort and MCP
/// effort-write switches, which belong to content. Every flag stays null until set.
/// </summary>
public sealed class LookFeatures
{
    public bool? UseNumbers { get; set; }
    public bool? ShowTagsOnCards { get; set; }
    public bool? ShowAttachmentCount { get; set; }
    public bool? ConfirmAttachmentCopies { get; set; }
    public int? ConfirmAttachmentCopyOverMb { get; set; }
    public bool? ShowTagFilters { get; set; }
    public bool? ShowBoardTagFilter { get; set; }
    public bool? UseSpecs { get; set; }
    public bool? ShowStageBucketCardCounts { get; set; }
    public bool? ShowStageCardCounts { get; set; }
    public bool? ShowBucketCardCounts { get; set; }
    public bool? UseColumnHeaderCardOps { get; set; }
    public bool? StageTitleOnOwnRow { get; set; }
    public bool? CenterStageTitles { get; set; }
    public bool? HideEmptyEffortBubbles { get; set; }
    public bool? ShowRemainingEffort { get; set; }
    public bool? ShowSpentEffort { get; set; }
    public bool? ShowProjectPath { get; set; }
    public bool? ShowUndoRedo { get; set; }
    /// <summary>
    /// Null here means the look file leaves the placement unset, unlike BoardFeatures, where it
    /// always holds text.
    /// </summary>
    public string? SearchChrome { get; set; }
    public bool? SearchIncludeSpecs { get; set; }
    public string? ArchiveChrome { get; set; }
    public string? CoverImagePosition { get; set; }

    public static LookFeatures CreateDefault() => new();
}

/// <summary>Where the board search box is shown.</summary>
public static class BoardSearchChrome
{
    public const string Default = "toolbar";

    public static string Normalize(string? value) => BoardChromeText.Normalize(value, Default);
}

/// <summary>Where the archive entry point is shown.</summary>
public static class BoardArchiveChrome
{
    public const string Default = "toolbar";

    public static string Normalize(string? value) => BoardChromeText.Normalize(value, Default);
}

/// <summary>Where a card's face image sits on the card.</summary>
public static class BoardCoverImagePosition
{
    public const string Default = "top";

    public static string Normalize(string? value) => BoardChromeText.Normalize(value, Default);
}

/// <summary>
/// No list of allowed values is checked: " Toolbar " becomes "toolbar", whitespace becomes the
/// fallback, and any other word is kept but lowercased.
/// </summary>
internal static class BoardChromeText
{
    /// <summary>Trimmed, lowercased value; blank becomes the default.</summary>
    public static string Normalize(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToLowerInvariant();
}
