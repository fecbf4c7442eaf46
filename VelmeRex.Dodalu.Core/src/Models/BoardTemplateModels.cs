/*
 * Carries template data between the template store and board creation. It holds an info record for
 * listings, the metadata kept in each template folder, the choices for saving a board as a
 * template, and the feature overrides applied when a new board is built.
 */
namespace VelmeRex.Dodalu.Core.Models;

/// <summary>One listed template: its metadata plus the folder it lives in.</summary>
public sealed record BoardTemplateInfo(
    string Id,
    string Name,
    bool HasStructure,
    bool HasLook,
    bool HasStarterCards,
    string DirectoryPath,
    bool IsBuiltIn);

/// <summary>A template folder's <c>template.json</c>.</summary>
public sealed class BoardTemplateMetadata
{
    /// <summary>
    /// Schema of template.json itself, separate from the board files' own versions.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
    public bool HasStructure { get; set; }
    public bool HasLook { get; set; }
    public bool HasStarterCards { get; set; }
    public string? WallpaperFileName { get; set; }
    public bool IsBuiltIn { get; set; }
}

/// <summary>What <see cref="BoardTemplateStore.SaveFromBoardAsync"/> takes from the board.</summary>
public sealed class BoardTemplateSaveOptions
{
    public string? Name { get; set; }
    /// <summary>
    /// All three parts default to false, so an options object left as constructed selects nothing
    /// from the board.
    /// </summary>
    public bool IncludeStructure { get; set; }
    public bool IncludeLook { get; set; }
    public bool IncludeStarterCards { get; set; }
}

/// <summary>
/// Feature choices made while creating a board from templates. Each flag that is set replaces the
/// template's value; a null flag leaves it.
/// </summary>
public sealed class BoardTemplateCreateOverrides
{
    public bool? StageTitleOnOwnRow { get; set; }
    public bool? CenterStageTitles { get; set; }
    public bool? ShowStageCardCounts { get; set; }
    public bool? ShowBucketCardCounts { get; set; }
    public bool? ShowTagFilters { get; set; }
    public bool? UseColumnHeaderCardOps { get; set; }
    public bool? UseNumbers { get; set; }
    public bool? ShowTagsOnCards { get; set; }
    public bool? ShowAttachmentCount { get; set; }
    public bool? UseSpecs { get; set; }
    public bool? UseCardArchive { get; set; }
    public bool? UseEffort { get; set; }
    public bool? HideEmptyEffortBubbles { get; set; }
    public bool? ShowRemainingEffort { get; set; }
    public bool? ShowSpentEffort { get; set; }
    public bool? AllowMcpEffortWrites { get; set; }

    /// <summary>
    /// Copies each non-null override onto the state's features through ??, so an override can turn
    /// a flag on or off but never back to unset. For example, UseEffort true over null gives true,
    /// while UseEffort null over false keeps false. Features this class does not list, such as
    /// ShowBoardTagFilter or SearchChrome, are left as they were.
    /// </summary>
    public void ApplyTo(DodaluState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A null Features is first replaced by a default instance stored on the state, so the
        // writes below land on the state and not on a detached object.
        var features = state.Features ??= BoardFeatures.CreateDefault();
        features.StageTitleOnOwnRow = StageTitleOnOwnRow ?? features.StageTitleOnOwnRow;
        features.CenterStageTitles = CenterStageTitles ?? features.CenterStageTitles;
        features.ShowStageCardCounts = ShowStageCardCounts ?? features.ShowStageCardCounts;
        features.ShowBucketCardCounts = ShowBucketCardCounts ?? features.ShowBucketCardCounts;
        features.ShowTagFilters = ShowTagFilters ?? features.ShowTagFilters;
        features.UseColumnHeaderCardOps = UseColumnHeaderCardOps ?? features.UseColumnHeaderCardOps;
        features.UseNumbers = UseNumbers ?? features.UseNumbers;
        features.ShowTagsOnCards = ShowTagsOnCards ?? features.ShowTagsOnCards;
        features.ShowAttachmentCount = ShowAttachmentCount ?? features.ShowAttachmentCount;
        features.UseSpecs = UseSpecs ?? features.UseSpecs;
        features.UseCardArchive = UseCardArchive ?? features.UseCardArchive;
        features.UseEffort = UseEffort ?? features.UseEffort;
        features.HideEmptyEffortBubbles = HideEmptyEffortBubbles ?? features.HideEmptyEffortBubbles;
        features.ShowRemainingEffort = ShowRemainingEffort ?? features.ShowRemainingEffort;
        features.ShowSpentEffort = ShowSpentEffort ?? features.ShowSpentEffort;
        features.AllowMcpEffortWrites = AllowMcpEffortWrites ?? features.AllowMcpEffortWrites;
    }
}
