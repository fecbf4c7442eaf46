/*
 * Immutable record describing where one card's backing document lives on disk.
 */
namespace VelmeRex.Dodalu.App.Services;

public sealed record CardDocumentInfo(
    string CardId,
    string Title,
    string RelativePath,
    string AbsolutePath,
    string? Anchor = null);
