using System.Globalization;

namespace VelmeRex.Dodalu.Core.Models;

/// <summary>
/// Card ids are board-assigned numbers written with five digits ("00001"). The board's
/// <see cref="DodaluState.NextCardNumber"/> counter only ever moves forward.
/// </summary>
public static class CardIds
{
    /// <summary>Takes the next free number, advances the counter past it, and returns its id.</summary>
    public static string AllocateNextId(DodaluState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        EnsureCounter(state);
        var taken = state.Cards.Select(card => card.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var number = state.NextCardNumber;
        while (taken.Contains(Format(number)))
            number++;
        state.NextCardNumber = number + 1;
        return Format(number);
    }

    /// <summary>Raises the counter above every numeric card id on the board; it is at least 1.</summary>
    public static void EnsureCounter(DodaluState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var highest = (state.Cards ?? [])
            .Select(card => int.TryParse(card.Id, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0)
            .DefaultIfEmpty(0)
            .Max();
        state.NextCardNumber = Math.Max(Math.Max(state.NextCardNumber, 1), highest + 1);
    }

    private static string Format(int number) => number.ToString("D5", CultureInfo.InvariantCulture);
}

/// <summary>Saturated colours offered for tags, in the order new tags take them.</summary>
public static class TagColorPalette
{
    public static readonly string[] Swatches =
    [
        "#64b5f6", "#81c784", "#ffb74d", "#e57373", "#ba68c8", "#4db6ac",
        "#f06292", "#fff176", "#7986cb", "#a1887f", "#4dd0e1", "#90a4ae"
    ];
}

/// <summary>
/// Puts tags on a card. Each entry may name a tag by id or by title; names that match no tag on
/// the board are skipped.
/// </summary>
public static class TagAssignment
{
    /// <summary>
    /// A non-null <paramref name="tags"/> replaces the card's tags; <paramref name="addTags"/> is then
    /// appended and <paramref name="removeTags"/> taken away.
    /// </summary>
    public static void ApplyToCard(
        DodaluState state,
        CardRecord card,
        IEnumerable<string>? tags,
        IEnumerable<string>? addTags = null,
        IEnumerable<string>? removeTags = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(card);
        var current = tags is null ? (card.Tags ?? []).ToList() : Resolve(state, tags).ToList();
        current.AddRange(Resolve(state, addTags));
        var removed = Resolve(state, removeTags).ToHashSet(StringComparer.OrdinalIgnoreCase);
        current.RemoveAll(removed.Contains);
        card.Tags = DodaluBoardRules.NormalizeCardTagIds(
            current,
            state.Tags.Select(tag => tag.Id).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Returns the tag with this title, creating it with <paramref name="color"/> when missing.</summary>
    public static TagDefinition EnsureTag(DodaluState state, string title, string? color)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        var trimmed = DodaluBoardRules.Truncate(title.Trim(), 24);
        var existing = state.Tags.FirstOrDefault(tag => string.Equals(tag.Title, trimmed, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            return existing;

        var baseId = DodaluBoardRules.NormalizeTagId(null, trimmed);
        var id = baseId;
        for (var suffix = 2; state.Tags.Any(tag => string.Equals(tag.Id, id, StringComparison.OrdinalIgnoreCase)); suffix++)
            id = $"{baseId}-{suffix}";
        var created = new TagDefinition
        {
            Id = id,
            Title = trimmed,
            Color = DodaluBoardRules.NormalizeColor(color, DodaluBoardRules.PickUniqueTagColor(state.Tags.Select(tag => tag.Color)))
        };
        state.Tags.Add(created);
        return created;
    }

    private static IEnumerable<string> Resolve(DodaluState state, IEnumerable<string>? names)
    {
        foreach (var raw in names ?? [])
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            var name = raw.Trim();
            var tag = state.Tags.FirstOrDefault(t => string.Equals(t.Id, name, StringComparison.OrdinalIgnoreCase))
                ?? state.Tags.FirstOrDefault(t => string.Equals(t.Title, name, StringComparison.OrdinalIgnoreCase));
            if (tag is not null)
                yield return tag.Id;
        }
    }
}
