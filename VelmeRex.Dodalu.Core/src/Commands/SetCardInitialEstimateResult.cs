/*
 * Outcome of setting an initial estimate: an updated flag plus the card's resulting effort
 * snapshot.
 */
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed record SetCardInitialEstimateResult(bool Updated, CardEffortSnapshot Snapshot);
