/*
 * Carries the outcome of a card document pane command, built through one factory per outcome.
 */
namespace VelmeRex.Dodalu.App.Views;

public sealed record CardDocumentCommandResult(
    CardDocumentCommandOutcome Outcome,
    CardDocumentPaneContent? Content,
    string? FailureTitle,
    string? FailureMessage)
{
    /// <summary>
    /// Only Shown carries content, and its failure strings stay null.
    /// </summary>
    public static CardDocumentCommandResult Shown(CardDocumentPaneContent content) =>
        new(CardDocumentCommandOutcome.Shown, content, null, null);

    public static CardDocumentCommandResult NoChange() =>
        new(CardDocumentCommandOutcome.NoChange, null, null, null);

    /// <summary>
    /// Only Failed sets the title and message, and its content stays null.
    /// </summary>
    public static CardDocumentCommandResult Failed(string title, string message) =>
        new(CardDocumentCommandOutcome.Failed, null, title, message);
}

public enum CardDocumentCommandOutcome
{
    Shown,
    NoChange,
    Failed
}
