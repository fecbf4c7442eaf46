/*
 * Event data pairing a reloaded card document with its markdown text, both fixed at construction.
 */
namespace VelmeRex.Dodalu.App.Views;

public sealed class CardDocumentReloadedEventArgs(
    VelmeRex.Dodalu.App.Services.CardDocumentInfo document,
    string markdown) : EventArgs
{
    public VelmeRex.Dodalu.App.Services.CardDocumentInfo Document { get; } = document;

    public string Markdown { get; } = markdown;
}
