/*
 * A value pairing a document path with an optional anchor, which may be null.
 */
using VelmeRex.Dodalu.App.Services;

namespace VelmeRex.Dodalu.App.Views;

internal readonly record struct DocumentReference(string Path, string? Anchor)
{
    public string Path { get; init; } = Path;

    public string? Anchor { get; init; } = Anchor;
}
