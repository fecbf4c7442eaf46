namespace VelmeRex.Dodalu.Core.Models;

/// <summary>The content document, <c>dodalu.json</c>: what the board holds, shared with the project.</summary>
public sealed class DodaluContent
{
    public StateComment Comment { get; set; } = StateComment.CreateDefault();
    public int SchemaVersion { get; set; } = 7;
    public string ProjectId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    public string SpecDocumentsDirectory { get; set; } = "docs/dodalu/cards";
    public bool? UseCardArchive { get; set; }
    public bool? UseEffort { get; set; }
    public bool? AllowMcpEffortWrites { get; set; }

    /// <summary>Legacy effort display flags, read from older files; the look file now holds them.</summary>
    public bool? HideEmptyEffortBubbles { get; set; }
    public bool? ShowRemainingEffort { get; set; }
    public bool? ShowSpentEffort { get; set; }

    public string EffortSuffix { get; set; } = "";
    public int NextCardNumber { get; set; } = 1;
    public List<ContentStage> Stages { get; set; } = [];
    public List<ContentTag> Tags { get; set; } = [];
    public List<CardRecord> Cards { get; set; } = [];

    /// <summary>A new board's content: the default stages, no tags, no cards.</summary>
    public static DodaluContent CreateDefault(string projectId) => new()
    {
        ProjectId = projectId,
        CreatedUtc = DateTimeOffset.UtcNow,
        Stages = DodaluState.DefaultStages
            .Select(stage => new ContentStage { Id = stage.Id, Title = stage.Title, Index = stage.Index })
            .ToList()
    };

    /// <summary>Content with no stages, tags or cards.</summary>
    public static DodaluContent CreateEmpty() => new() { CreatedUtc = DateTimeOffset.UtcNow };
}

public sealed class ContentStage
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public int Index { get; set; }
}

public sealed class ContentTag
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
}

/// <summary>
/// The look document, <c>dodalu.ui.json</c>: colours, widths, wallpaper and display flags. It is
/// kept per user unless <see cref="UseSharedLook"/> puts it in the project root.
/// </summary>
public sealed class DodaluLook
{
    public int SchemaVersion { get; set; } = 1;
    public string ProjectId { get; set; } = "";
    public BoardAppearance Appearance { get; set; } = BoardAppearance.CreateDefault();
    public int SummaryDisplayLength { get; set; } = 160;
    public LookFeatures Features { get; set; } = LookFeatures.CreateDefault();
    public List<StageLook> Stages { get; set; } = [];
    public List<TagLook> Tags { get; set; } = [];
    public string ThemeMode { get; set; } = "system";
    public bool UseSharedLook { get; set; }

    /// <summary>Hash of the shared look this private look was last taken from, if any.</summary>
    public string? SeedHash { get; set; }
    public DateTimeOffset? SeedUpdatedUtc { get; set; }

    public static DodaluLook CreateDefault(string projectId) => new() { ProjectId = projectId };
}

public sealed class StageLook
{
    public string Id { get; set; } = "";
    public string? BackgroundColor { get; set; }
    public int? Width { get; set; }
}

public sealed class TagLook
{
    public string Id { get; set; } = "";
    public string? Color { get; set; }
    public bool? ShowOnCards { get; set; }
}
