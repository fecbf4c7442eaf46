/*
 * Answer to an effort query: the card's snapshot together with its work entries.
 */
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed record GetCardEffortResult(
    CardEffortSnapshot Snapshot,
    IReadOnlyList<WorkEntry> Entries);
