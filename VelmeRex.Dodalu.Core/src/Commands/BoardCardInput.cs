using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed class BoardCardInput
{
    public string? Id { get; init; }

    public string? Title { get; init; }
    public string? Stage { get; init; }
    public string? Kind { get; init; }
    public CardParent? Parent { get; init; }
    public int? Order { get; init; }
    public string? Summary { get; init; }
    public List<string>? Tags { get; init; }
    public List<string>? AddTags { get; init; }
    public List<string>? RemoveTags { get; init; }
    public string? BackingDoc { get; init; }

    /// <summary>
    /// Title must be non-null, or Trim throws. Parent wins over Stage, and with neither the card
    /// lands in <paramref name="defaultStage"/>. Kind matches "bucket" case-insensitively, and
    /// anything else becomes a plain card.
    /// </summary>
    public CardRecord ToCard(string defaultStage) => new()
    {
        Id = Id?.Trim() ?? "",
        Title = DodaluBoardRules.Truncate(Title!.Trim(), 80),
        Kind = string.Equals(Kind, "bucket", StringComparison.OrdinalIgnoreCase)
            ? "bucket" : "card",
        Parent = Parent?.Clone()
            ?? CardParent.ForStage(string.IsNullOrWhiteSpace(Stage) ? defaultStage : Stage!),
        Index = Order ?? 0,
        Summary = string.IsNullOrWhiteSpace(Summary) ? null : Summary.Trim(),
        Tags = [],
        BackingDoc = BackingDoc,
    };
}
