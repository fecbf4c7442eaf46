// A small stand-in for the MarkView.Avalonia package, which the registry does not serve. It keeps the
// MarkdownViewer members the markdown host uses and hands rendering on to Markdown.Avalonia.Tight.
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using ColorTextBlock.Avalonia;
using Markdig.Helpers;
using MarkView.Avalonia.Rendering;

namespace MarkView.Avalonia;

/// <summary>
/// Renders markdown through Markdown.Avalonia's scroll viewer. Link clicks are taken here: "#anchor"
/// links scroll to the heading, and every other link is raised, as written, through LinkClicked.
/// </summary>
public sealed class MarkdownViewer : global::Markdown.Avalonia.MarkdownScrollViewer
{
    private Uri? _baseUri;

    public MarkdownViewer()
    {
        ((global::Markdown.Avalonia.Markdown)Engine).HyperlinkCommand = new LinkCommand(OnLinkClicked);
    }

    public event EventHandler<LinkClickedEventArgs>? LinkClicked;

    /// <summary>
    /// Root for relative image paths. Links are not resolved against it.
    /// </summary>
    public Uri? BaseUri
    {
        get => _baseUri;
        set
        {
            _baseUri = value;
            if (value is not null)
                AssetPathRoot = value.IsFile ? value.LocalPath : value.AbsoluteUri;
        }
    }

    /// <summary>
    /// Scrolls the heading whose GitHub-style id is <paramref name="id"/> to the top. Repeated
    /// headings get "-1", "-2" and so on, as Markdig numbers them. An unknown id does nothing.
    /// </summary>
    public void ScrollToAnchor(string id)
    {
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var heading in this.GetLogicalDescendants().OfType<CTextBlock>().Where(IsHeading))
        {
            var slug = LinkHelper.UrilizeAsGfm(heading.Text);
            seen.TryGetValue(slug, out var count);
            seen[slug] = count + 1;
            if (count > 0)
                slug = $"{slug}-{count}";

            // Measured against the scrolled document, so the current offset does not matter.
            if (slug == id && VisualChildren.OfType<ScrollViewer>().FirstOrDefault()?.Content is Visual document
                && heading.TranslatePoint(default, document) is { } top)
            {
                ScrollValue = new Vector(ScrollValue.X, top.Y);
                return;
            }
        }
    }

    private static bool IsHeading(CTextBlock block) =>
        block.Classes.Any(name => name.StartsWith("Heading", StringComparison.Ordinal));

    private void OnLinkClicked(string url)
    {
        if (url.StartsWith('#'))
        {
            ScrollToAnchor(url[1..]);
            return;
        }

        LinkClicked?.Invoke(this, new LinkClickedEventArgs(url));
    }

    private sealed class LinkCommand(Action<string> execute) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => execute(parameter as string ?? "");
    }
}
