/*
 * Renders a markdown string in a headless window and checks the text blocks it produces. It then
 * clicks the link and expects its relative href to be raised as a navigation request.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ColorTextBlock.Avalonia;
using Xunit;

namespace VelmeRex.MetalOculus.Avalonia.Tests;

public sealed class MetalOculusMarkdownDocumentHostTests
{
    [AvaloniaFact]
    public void Shows_the_rendered_markdown_and_raises_a_clicked_relative_link()
    {
        var host = new MetalOculusMarkdownDocumentHost("# Guide\n\n[Next page](docs/next.md) follows.\n");
        string? href = null;
        host.NavigationRequested += (_, args) => href = args.Href;
        var window = new Window { Width = 600, Height = 400, Content = host };
        window.Show();
        // Running the queued dispatcher jobs lets layout and rendering finish before the visual
        // tree is searched.
        Dispatcher.UIThread.RunJobs();

        var blocks = host.GetVisualDescendants().OfType<CTextBlock>().ToList();
        // The heading and the paragraph each give one block, and the link syntax is reduced to its
        // text.
        Assert.Equal(["Guide", "Next page follows."], blocks.Select(block => block.Text));

        // Headless text is hit-testable along the bottom of its line, so the click goes there.
        var link = blocks[1].TranslatePoint(new Point(4, blocks[1].Bounds.Height - 2), window)!.Value;
        window.MouseDown(link, MouseButton.Left);
        window.MouseUp(link, MouseButton.Left);

        Assert.Equal("docs/next.md", href);
    }
}
