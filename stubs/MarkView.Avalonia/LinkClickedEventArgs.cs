// Part of the small stand-in for the unserved MarkView.Avalonia package (see MarkdownViewer.cs).
using Avalonia.Interactivity;

namespace MarkView.Avalonia.Rendering;

/// <summary>
/// A link the reader clicked. Url is the link target as written in the markdown.
/// </summary>
public sealed class LinkClickedEventArgs(string url) : RoutedEventArgs
{
    public string Url { get; } = url;
}
