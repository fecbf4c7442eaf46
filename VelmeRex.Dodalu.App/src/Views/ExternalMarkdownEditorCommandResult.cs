/*
 * Records how an external-editor command ended. Each factory pairs one outcome with the fields it
 * sets: Opened carries only a document, NoDocument carries neither a document nor a message, and
 * Failed always carries a message.
 */
using VelmeRex.Dodalu.App.Services;

namespace VelmeRex.Dodalu.App.Views;

public sealed record ExternalMarkdownEditorCommandResult(
    ExternalMarkdownEditorCommandOutcome Outcome,
    CardDocumentInfo? Document,
    string? ErrorMessage)
{
    public static ExternalMarkdownEditorCommandResult Opened(CardDocumentInfo document) => new(
        ExternalMarkdownEditorCommandOutcome.Opened,
        document,
        ErrorMessage: null);

    public static ExternalMarkdownEditorCommandResult NoDocument() => new(
        ExternalMarkdownEditorCommandOutcome.NoDocument,
        Document: null,
        ErrorMessage: null);

    /// <summary>
    /// The document may still be null here, so a Failed result does not promise one.
    /// </summary>
    public static ExternalMarkdownEditorCommandResult Failed(CardDocumentInfo? document, string errorMessage) => new(
        ExternalMarkdownEditorCommandOutcome.Failed,
        document,
        errorMessage);
}

public enum ExternalMarkdownEditorCommandOutcome
{
    Opened,
    NoDocument,
    Failed
}
