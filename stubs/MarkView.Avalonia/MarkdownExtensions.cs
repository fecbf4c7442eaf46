// Part of the small stand-in for the unserved MarkView.Avalonia package (see MarkdownViewer.cs).
using Markdig;

namespace MarkView.Avalonia;

public static class MarkdownExtensions
{
    /// <summary>
    /// Adds the Markdig extensions the viewer supports, so headings parsed with this pipeline get
    /// the same ids the viewer scrolls to.
    /// </summary>
    public static MarkdownPipelineBuilder UseSupportedExtensions(this MarkdownPipelineBuilder pipeline) =>
        pipeline
            .UseAutoLinks()
            .UseCjkFriendlyEmphasis()
            .UseEmojiAndSmiley(false)
            .UseEmphasisExtras()
            .UseGridTables()
            .UsePipeTables()
            .UseTaskLists()
            .UseYamlFrontMatter();
}
