using System.Text.Json;
using System.Text.Json.Serialization;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core;

/// <summary>
/// Cards cut or copied from a board, with everything a paste on any board needs: titles, tag
/// titles and colours, spec markdown, attachment paths and initial estimates. Serialized compact,
/// with PascalCase keys, by <see cref="CardClipboardJsonContext"/>.
/// </summary>
public sealed class CardClipboardPayload
{
    public int Version { get; set; } = CardClipboardFormats.CurrentVersion;

    /// <summary>"cut" or "copy".</summary>
    public string Mode { get; set; } = "copy";

    public string SourceProjectRoot { get; set; } = "";
    public string SourceProjectId { get; set; } = "";

    /// <summary>Spec folder of the source board, so a paste can find links into it.</summary>
    public string? SourceSpecDocumentsDirectory { get; set; }

    public List<CardClipboardItem> Items { get; set; } = [];
    public List<CardClipboardTag> Tags { get; set; } = [];

    [JsonIgnore]
    public bool IsCut => string.Equals(Mode, "cut", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when <paramref name="projectRoot"/> is the folder the cards came from.</summary>
    public bool IsSameProject(string projectRoot)
    {
        if (string.IsNullOrWhiteSpace(projectRoot) || string.IsNullOrWhiteSpace(SourceProjectRoot))
            return false;
        static string Full(string path) =>
            Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(Full(projectRoot), Full(SourceProjectRoot), StringComparison.OrdinalIgnoreCase);
    }

    public string ToJson() => JsonSerializer.Serialize(this, CardClipboardJsonContext.Default.CardClipboardPayload);

    /// <summary>Null for blank or foreign text, another payload version, or a payload with no cards.</summary>
    public static CardClipboardPayload? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            var payload = JsonSerializer.Deserialize(json, CardClipboardJsonContext.Default.CardClipboardPayload);
            return payload is { Version: CardClipboardFormats.CurrentVersion, Items.Count: > 0 } ? payload : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A deep copy in "copy" mode, for pasting a cut again after it was pasted once.</summary>
    public CardClipboardPayload CloneAsCopy()
    {
        var copy = JsonSerializer.Deserialize(ToJson(), CardClipboardJsonContext.Default.CardClipboardPayload)!;
        copy.Mode = "copy";
        return copy;
    }
}

/// <summary>One card or bucket in a clipboard payload; a bucket carries its children.</summary>
public sealed class CardClipboardItem
{
    public string SourceId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Kind { get; set; } = CardKinds.Card;
    public string? Summary { get; set; }
    public List<string> TagTitles { get; set; } = [];
    public string? SpecMarkdown { get; set; }

    /// <summary>True when the source card had a spec file, even an empty one.</summary>
    public bool HadSpec { get; set; }

    public List<CardClipboardAttachment> Attachments { get; set; } = [];
    public decimal? InitialEstimate { get; set; }
    public int Index { get; set; }
    public List<CardClipboardItem> Children { get; set; } = [];
}

public sealed class CardClipboardAttachment
{
    /// <summary>Path relative to the source project.</summary>
    public string RelativePath { get; set; } = "";

    /// <summary>Where the file was on disk when captured; copies read from here.</summary>
    public string? AbsolutePath { get; set; }

    public string? Source { get; set; }
    public bool ShowOnFace { get; set; }
    public bool IsDirectory { get; set; }
}

public sealed class CardClipboardTag
{
    public string Title { get; set; } = "";
    public string Color { get; set; } = "#64b5f6";
}

/// <summary>Where pasted cards go: a stage or bucket, before a given card or at the end.</summary>
public sealed class CardClipboardPasteTarget
{
    public CardParent Parent { get; set; } = CardParent.ForStage("to-do");
    public string? BeforeCardId { get; set; }
}

public sealed class CardClipboardPasteResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }

    /// <summary>True when a cut was pasted on its own board and the cards were moved.</summary>
    public bool WasSameBoardMove { get; set; }

    /// <summary>True when the paste used up a cut, so the clipboard should hold a copy from now on.</summary>
    public bool ConvertedCutToCopy { get; set; }

    public IReadOnlyList<string> MovedCardIds { get; set; } = [];
    public IReadOnlyList<string> CreatedCardIds { get; set; } = [];
    public IReadOnlyList<string> RemovedSourceIds { get; set; } = [];
    public IReadOnlyList<string> Failures { get; set; } = [];
}
