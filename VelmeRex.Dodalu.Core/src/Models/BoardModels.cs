using System.Text.Json.Serialization;

namespace VelmeRex.Dodalu.Core.Models;

/// <summary>One card or bucket on the board, as stored in the content file.</summary>
public sealed class CardRecord
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Kind { get; set; } = CardKinds.Card;
    public CardParent? Parent { get; set; }

    /// <summary>Legacy stage id from before parents existed; normalize turns it into <see cref="Parent"/>.</summary>
    public string? Stage { get; set; }

    public int Index { get; set; }
    public string? Summary { get; set; }
    public List<string> Tags { get; set; } = [];
    public string? BackingDoc { get; set; }
    public bool IsArchived { get; set; }
    public DateTimeOffset? ArchivedAtUtc { get; set; }
    public List<CardAttachment>? Attachments { get; set; }

    /// <summary>The stage the card sits in directly; null for a card inside a bucket.</summary>
    [JsonIgnore]
    public string? StageId => Parent is { } parent
        ? string.Equals(parent.Type, CardParentTypes.Stage, StringComparison.OrdinalIgnoreCase) ? parent.Id : null
        : Stage;

    /// <summary>True for a card that exists only on screen and is never written to the board file.</summary>
    [JsonIgnore]
    public bool IsBoardTemporary { get; set; }

    public CardRecord Clone() => new()
    {
        Id = Id,
        Title = Title,
        Kind = Kind,
        Parent = Parent?.Clone(),
        Stage = Stage,
        Index = Index,
        Summary = Summary,
        Tags = Tags?.ToList() ?? [],
        BackingDoc = BackingDoc,
        IsArchived = IsArchived,
        ArchivedAtUtc = ArchivedAtUtc,
        Attachments = Attachments?.Select(attachment => attachment.Clone()).ToList(),
        IsBoardTemporary = IsBoardTemporary
    };
}

/// <summary>Where a card sits: a stage, or a bucket card. Ids and types match case-insensitively.</summary>
public sealed class CardParent
{
    public string Type { get; set; } = CardParentTypes.Stage;
    public string Id { get; set; } = "";

    public static CardParent ForStage(string stageId) => new() { Type = CardParentTypes.Stage, Id = stageId };

    public static CardParent ForBucket(string bucketId) => new() { Type = CardParentTypes.Bucket, Id = bucketId };

    public CardParent Clone() => new() { Type = Type, Id = Id };

    public bool IsStage(string stageId) =>
        string.Equals(Type, CardParentTypes.Stage, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Id, stageId, StringComparison.OrdinalIgnoreCase);

    public bool IsBucket(string bucketId) =>
        string.Equals(Type, CardParentTypes.Bucket, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Id, bucketId, StringComparison.OrdinalIgnoreCase);

    public bool EqualsParent(CardParent? other) =>
        other is not null
        && string.Equals(Type, other.Type, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Id, other.Id, StringComparison.OrdinalIgnoreCase);
}

/// <summary>A file or folder linked to a card, by project-relative path.</summary>
public sealed class CardAttachment
{
    public string Path { get; set; } = "";
    public string? Source { get; set; }
    public DateTimeOffset AddedUtc { get; set; }
    public bool ShowOnFace { get; set; }

    public CardAttachment Clone() => new()
    {
        Path = Path,
        Source = Source,
        AddedUtc = AddedUtc,
        ShowOnFace = ShowOnFace
    };
}

/// <summary>A board column. Id, title and index are content; colour and width are look.</summary>
public sealed class StageDefinition
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public int Index { get; set; }
    public string BackgroundColor { get; set; } = "#2b3340";
    public int Width { get; set; } = 1;
}

/// <summary>A board tag. Id and title are content; colour and showOnCards are look.</summary>
public sealed class TagDefinition
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Color { get; set; } = "#64b5f6";

    /// <summary>False hides the tag on card faces; null follows the board setting.</summary>
    public bool? ShowOnCards { get; set; }
}
