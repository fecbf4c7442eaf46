namespace VelmeRex.Dodalu.Core.Models;

/// <summary>
/// The wide working board: content and look joined by <see cref="DodaluBoardComposition.Compose"/>.
/// It is never stored as one file; <see cref="DodaluBoardComposition.Split"/> cuts it back into
/// <c>dodalu.json</c> and <c>dodalu.ui.json</c>.
/// </summary>
public sealed class DodaluState
{
    public StateComment Comment { get; set; } = StateComment.CreateDefault();
    public int SchemaVersion { get; set; } = 5;
    public string ProjectId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    public string SpecDocumentsDirectory { get; set; } = "docs/dodalu/cards";
    public string EffortSuffix { get; set; } = "";
    public int SummaryDisplayLength { get; set; } = 160;
    public int NextCardNumber { get; set; } = 1;
    public BoardAppearance Appearance { get; set; } = BoardAppearance.CreateDefault();
    public BoardFeatures Features { get; set; } = BoardFeatures.CreateDefault();
    public List<StageDefinition> Stages { get; set; } = [];
    public List<TagDefinition> Tags { get; set; } = [];
    public List<CardRecord> Cards { get; set; } = [];
    public string ThemeMode { get; set; } = "system";
    public bool UseSharedLook { get; set; }
    public string? SeedHash { get; set; }
    public DateTimeOffset? SeedUpdatedUtc { get; set; }

    /// <summary>A board with the three default stages and nothing else.</summary>
    public static DodaluState CreateDefault() => new()
    {
        CreatedUtc = DateTimeOffset.UtcNow,
        Stages = DefaultStages.Select(stage => new StageDefinition { Id = stage.Id, Title = stage.Title, Index = stage.Index }).ToList()
    };

    /// <summary>Id, title and index of the stages a new board starts with.</summary>
    internal static readonly (string Id, string Title, int Index)[] DefaultStages =
    [
        ("to-do", "To Do", 10),
        ("doing", "Doing", 20),
        ("done", "Done", 30)
    ];
}

/// <summary>
/// Explanatory block written at the top of <c>dodalu.json</c> for people and agents that open
/// the file by hand. It is rebuilt from <see cref="CreateDefault"/> on every normalize.
/// </summary>
public sealed class StateComment
{
    public string WhatThisIs { get; set; } = "";
    public string HowDodaluUsesIt { get; set; } = "";
    public string CardStorage { get; set; } = "";
    public Dictionary<string, string> CardRecordFields { get; set; } = [];

    public static StateComment CreateDefault() => new()
    {
        WhatThisIs = "Dodalu kanban board content for this project: stages, tags and cards.",
        HowDodaluUsesIt = "Dodalu reads and rewrites this file on every board change. Colors, widths and other look settings live in dodalu.ui.json; effort lives in dodalu.work.json.",
        CardStorage = "Cards are stored in the cards array. A card's markdown spec and attachments live under specDocumentsDirectory, named after the card id.",
        CardRecordFields = new Dictionary<string, string>
        {
            ["id"] = "Card number, assigned by the board.",
            ["title"] = "Short title, at most 80 characters.",
            ["kind"] = "\"card\" or \"bucket\"; a bucket holds other cards.",
            ["parent"] = "Where the card sits: {type: \"stage\"|\"bucket\", id}.",
            ["index"] = "Order among siblings, ascending.",
            ["summary"] = "Optional one-paragraph summary.",
            ["tags"] = "Tag ids from the tags array.",
            ["backingDoc"] = "Optional project-relative path of the card's markdown spec.",
            ["isArchived"] = "True when the card is archived.",
            ["archivedAtUtc"] = "When the card was archived.",
            ["attachments"] = "Project-relative attachment paths."
        }
    };
}
