/*
 * Turns a parsed Trello board export into in-memory board content and look, without saving
 * anything. ImportFromFile parses the file and Import walks it in three passes: lists become
 * stages, labels become tags, then cards become card records. Each of the first two passes fills a
 * map from Trello ids to the new stage or tag ids, which the card pass reads, so the passes must
 * keep this order. Board prefs then give the background colour and wallpaper. The helpers treat a
 * missing or wrongly typed property as absent, so only a root without a "lists" array throws.
 */
using System.Globalization;
using System.Text.Json;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core;

/// <summary>A Trello board export turned into board content and look, not yet saved anywhere.</summary>
public sealed class TrelloBoardImportResult
{
    /// <summary>
    /// The trimmed board name, or null when it is missing or blank; Content.DisplayName gets "" in
    /// that case.
    /// </summary>
    public string? SourceBoardName { get; init; }
    public DodaluContent Content { get; init; } = DodaluContent.CreateEmpty();
    public DodaluLook Look { get; init; } = DodaluLook.CreateDefault("");

    /// <summary>The board's background image, for the caller to download; null when it has none.</summary>
    public string? WallpaperUrl { get; init; }

    /// <summary>
    /// True only when prefs.backgroundTile is the JSON literal true; any other value or a missing
    /// prefs object leaves it false.
    /// </summary>
    public bool WallpaperTile { get; init; }
}

/// <summary>
/// Reads the JSON that Trello's "Export as JSON" writes. Open lists become stages, labels become
/// tags, and open cards in open lists become cards with their description as summary. Closed lists
/// and cards, checklists, comments and members are left behind.
/// </summary>
public static class TrelloBoardImporter
{
    /// <summary>
    /// Matched case-insensitively against a label's colour name; a label with no colour, or a name
    /// not in this table, gets the fallback colour in Import.
    /// </summary>
    private static readonly Dictionary<string, string> LabelColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["green"] = "#61bd4f", ["yellow"] = "#f2d600", ["orange"] = "#ff9f1a", ["red"] = "#eb5a46",
        ["purple"] = "#c377e0", ["blue"] = "#0079bf", ["sky"] = "#00c2e0", ["lime"] = "#51e898",
        ["pink"] = "#ff78cb", ["black"] = "#344563"
    };

    public static TrelloBoardImportResult ImportFromFile(string path)
    {
        // The JsonDocument is disposed on return, which is fine because Import keeps only strings
        // and numbers it has read out, never a JsonElement.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = File.OpenRead(path);
        using var document = JsonDocument.Parse(stream);
        return Import(document.RootElement);
    }

    private static TrelloBoardImportResult Import(JsonElement board)
    {
        // Only "lists" is required; "labels" and "cards" may be missing because Items yields
        // nothing for them.
        if (board.ValueKind != JsonValueKind.Object || !board.TryGetProperty("lists", out var lists) || lists.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("This file is not a Trello board export (no lists).");

        var name = Text(board, "name");
        var content = DodaluContent.CreateEmpty();
        content.DisplayName = name ?? "";
        var look = DodaluLook.CreateDefault("");

        var stageByList = new Dictionary<string, string>(StringComparer.Ordinal);
        // Open drops closed lists and non-objects; OrderBy is stable, so lists without a numeric
        // "pos" (sorted as 0) keep their file order among themselves.
        foreach (var list in Open(lists).OrderBy(Position))
        {
            var title = DodaluBoardRules.Truncate(Text(list, "name") ?? "Stage", 80);
            var baseId = DodaluBoardRules.NormalizeStageId(null, title);
            var id = baseId;
            // When two titles give the same base id b, the second stage gets b-2 and a third b-3;
            // the loop tries suffixes until no stage holds the id.
            for (var suffix = 2; content.Stages.Any(stage => stage.Id == id); suffix++)
                id = $"{baseId}-{suffix}";
            // Index counts in tens by position: the first stage gets 10, the second 20.
            content.Stages.Add(new ContentStage { Id = id, Title = title, Index = (content.Stages.Count + 1) * 10 });
            look.Stages.Add(new StageLook { Id = id, BackgroundColor = "#2b3340", Width = 1 });
            // Cards reach a stage only through this map; a list without an id is keyed by its new
            // stage id instead.
            stageByList[Text(list, "id") ?? id] = id;
        }

        var tagByLabel = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var label in Items(board, "labels"))
        {
            var color = Text(label, "color");
            // The title falls back to the colour name, then to "label", and is cut to 24
            // characters.
            var title = DodaluBoardRules.Truncate(Text(label, "name") ?? color ?? "label", 24);
            // Labels whose titles match case-insensitively share one tag; the first label's colour
            // is kept, and every such label id still maps to that tag.
            var existing = content.Tags.FirstOrDefault(tag => string.Equals(tag.Title, title, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                var baseId = DodaluBoardRules.NormalizeTagId(null, title);
                var id = baseId;
                for (var suffix = 2; content.Tags.Any(tag => tag.Id == id); suffix++)
                    id = $"{baseId}-{suffix}";
                existing = new ContentTag { Id = id, Title = title };
                content.Tags.Add(existing);
                look.Tags.Add(new TagLook { Id = id, Color = color is not null && LabelColors.TryGetValue(color, out var hex) ? hex : "#64b5f6" });
            }
            if (Text(label, "id") is { } labelId)
                tagByLabel[labelId] = existing.Id;
        }

        var number = 1;
        // A card whose idList is missing or not an open list's id is skipped by the continue below
        // and uses no number, so card ids stay gapless.
        foreach (var card in Open(Items(board, "cards")).OrderBy(Position))
        {
            if (Text(card, "idList") is not { } listId || !stageByList.TryGetValue(listId, out var stageId))
                continue;
            // Non-string label ids and ids of unknown labels are dropped; Distinct removes
            // repeats, as when two merged labels map to the same tag.
            var tags = Items(card, "idLabels")
                .Select(label => label.ValueKind == JsonValueKind.String && tagByLabel.TryGetValue(label.GetString()!, out var tagId) ? tagId : null)
                .OfType<string>()
                .Distinct()
                .ToList();
            // Id is the running number padded to five digits, 7 giving "00007"; Index is ten times
            // the cards already in this stage plus ten, so each stage counts 10, 20, 30.
            content.Cards.Add(new CardRecord
            {
                Id = number.ToString("D5", CultureInfo.InvariantCulture),
                Title = DodaluBoardRules.Truncate(Text(card, "name") ?? "Untitled card", 80),
                Kind = CardKinds.Card,
                Parent = CardParent.ForStage(stageId),
                Index = content.Cards.Count(existing => existing.Parent!.IsStage(stageId)) * 10 + 10,
                Summary = Text(card, "desc"),
                Tags = tags
            });
            number++;
        }
        // One past the last id handed out: three imported cards give 4, no cards give 1.
        content.NextCardNumber = number;

        string? wallpaperUrl = null;
        var tile = false;
        if (board.TryGetProperty("prefs", out var prefs) && prefs.ValueKind == JsonValueKind.Object)
        {
            var background = Text(prefs, "backgroundColor");
            // Without a prefs object the default look's background stays as it is.
            look.Appearance.BackgroundColor = DodaluBoardRules.NormalizeOptionalColor(background);
            // Only the URL is returned; the caller fetches the image.
            wallpaperUrl = Text(prefs, "backgroundImage");
            tile = prefs.TryGetProperty("backgroundTile", out var tileValue) && tileValue.ValueKind == JsonValueKind.True;
        }

        return new TrelloBoardImportResult
        {
            SourceBoardName = name,
            Content = content,
            Look = look,
            WallpaperUrl = wallpaperUrl,
            WallpaperTile = tile
        };
    }

    /// <summary>
    /// A missing or non-array property yields an empty sequence rather than throwing.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out var array) && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray()
            : [];

    /// <summary>
    /// An item is kept unless "closed" is the literal true; a missing or false "closed" counts as
    /// open.
    /// </summary>
    private static IEnumerable<JsonElement> Open(IEnumerable<JsonElement> items) =>
        items.Where(item => item.ValueKind == JsonValueKind.Object
            && !(item.TryGetProperty("closed", out var closed) && closed.ValueKind == JsonValueKind.True));

    private static IEnumerable<JsonElement> Open(JsonElement array) => Open(array.EnumerateArray());

    /// <summary>
    /// A missing or non-numeric "pos" sorts as 0.
    /// </summary>
    private static double Position(JsonElement item) =>
        item.TryGetProperty("pos", out var pos) && pos.ValueKind == JsonValueKind.Number ? pos.GetDouble() : 0;

    /// <summary>The trimmed string value, or null when missing, not a string, or blank.</summary>
    private static string? Text(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim()
            : null;
}
