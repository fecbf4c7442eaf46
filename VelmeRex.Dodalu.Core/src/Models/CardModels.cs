using System.Text.Json.Serialization;

namespace VelmeRex.Dodalu.Core.Models;

/// <summary>Canonical reusable card kind names.</summary>
public static class CardKinds
{
    /// <summary>Ordinary task or work card.</summary>
    public const string Card = "card";

    /// <summary>Bucket/container card that can hold child cards.</summary>
    public const string Bucket = "bucket";
}

/// <summary>Reusable card parent kind names.</summary>
public static class CardParentTypes
{
    /// <summary>Card lives directly in a stage.</summary>
    public const string Stage = "stage";

    /// <summary>Card lives under a bucket/container card.</summary>
    public const string Bucket = "bucket";
}

/// <summary>Reusable card attachment source names.</summary>
public static class CardAttachmentSources
{
    /// <summary>Attachment was imported from pasted clipboard content.</summary>
    public const string Paste = "paste";

    /// <summary>Attachment was imported from dragged files.</summary>
    public const string Drop = "drop";

    /// <summary>Attachment was selected from a file browser.</summary>
    public const string Browse = "browse";

    /// <summary>Attachment was created as a UI-managed link.</summary>
    public const string Link = "link";
}

/// <summary>
/// Describes how child cards are handled when a bucket is archived or deleted.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<BucketChildDisposition>))]
public enum BucketChildDisposition
{
    /// <summary>
    /// Moves child cards to their stage.
    /// </summary>
    MoveToStage,

    /// <summary>
    /// Another name for <see cref="MoveToStage"/>.
    /// </summary>
    MoveToParentStage = MoveToStage,

    /// <summary>
    /// Archives child cards in the same traversal as the bucket.
    /// </summary>
    Archive,

    /// <summary>
    /// Deletes child cards in the same traversal as the bucket.
    /// </summary>
    Delete
}
