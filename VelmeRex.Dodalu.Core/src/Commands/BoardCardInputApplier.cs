using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core.Commands;

/// <summary>
/// Copies the given fields of a <see cref="BoardCardInput"/> onto an existing card. Tags are left
/// to <see cref="TagAssignment"/>; the id never changes.
/// </summary>
public static class BoardCardInputApplier
{
    /// <summary>
    /// A null field keeps the card's value, unless <paramref name="clearMissingScalars"/> is set,
    /// when a null summary or backing path clears it. A blank summary or backing path always clears.
    /// Parent wins over Stage; a positive Order becomes the index.
    /// </summary>
    public static void ApplyCardInput(CardRecord card, BoardCardInput input, bool clearMissingScalars)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(input);

        if (!string.IsNullOrWhiteSpace(input.Title))
            card.Title = DodaluBoardRules.Truncate(input.Title.Trim(), 80);
        if (input.Kind is not null)
            card.Kind = DodaluBoardRules.NormalizeKind(input.Kind);
        if (input.Summary is not null || clearMissingScalars)
            card.Summary = string.IsNullOrWhiteSpace(input.Summary) ? null : input.Summary.Trim();
        if (input.BackingDoc is not null || clearMissingScalars)
            card.BackingDoc = string.IsNullOrWhiteSpace(input.BackingDoc) ? null : BackingDocumentConventions.NormalizePath(input.BackingDoc);

        if (input.Parent is { } parent && !string.IsNullOrWhiteSpace(parent.Id))
        {
            if (string.Equals(parent.Type, CardParentTypes.Bucket, StringComparison.OrdinalIgnoreCase))
                DodaluBoardRules.SetParentBucket(card, parent.Id.Trim());
            else
                DodaluBoardRules.SetParentStage(card, parent.Id.Trim());
        }
        else if (!string.IsNullOrWhiteSpace(input.Stage))
        {
            DodaluBoardRules.SetParentStage(card, input.Stage.Trim());
        }

        if (input.Order is > 0)
            card.Index = input.Order.Value;
    }
}
