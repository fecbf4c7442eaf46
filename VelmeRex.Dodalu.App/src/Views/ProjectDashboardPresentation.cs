/*
 * Immutable records hold what the project dashboard shows and the result of a card command, whose
 * factory methods pick the outcome and fill only the fields that outcome uses.
 */
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed record ProjectDashboardPresentation(
    string ProjectName,
    string WindowTitle);

public sealed record DashboardCardCommandResult(
    DashboardCardCommandOutcome Outcome,
    DodaluState State,
    string FailureTitle,
    string FailureMessage,
    CardRecord? Card = null)
{
    public static DashboardCardCommandResult Refreshed(DodaluState state, CardRecord? card = null) =>
        new(DashboardCardCommandOutcome.Refreshed, state, null!, null!, card);

    public static DashboardCardCommandResult NoChange() =>
        new(DashboardCardCommandOutcome.NoChange, null!, null!, null!);

    public static DashboardCardCommandResult Failed(string title, string message) =>
        new(DashboardCardCommandOutcome.Failed, null!, title, message);
}

public enum DashboardCardCommandOutcome
{
    Refreshed,
    /// <summary>What callers test for after a command changed the board; the same as Refreshed.</summary>
    Applied = Refreshed,
    NoChange,
    Failed
}
