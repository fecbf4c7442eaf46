/*
 * Turns a card's Markdown summary into an Avalonia TextBlock of styled runs, capped at a character
 * budget. Create parses the trimmed text with the shared Pipeline, then walks the block tree
 * through AppendBlock, AppendList and AppendListItemBody down to AppendContainer and AppendInline,
 * which emit Run, Span and LineBreak inlines. One budget integer is passed by ref through every
 * call; each emitted character and each line break subtracts from it, and each step stops adding
 * once it reaches zero. When the walk yields no inlines, TruncatePlain supplies a plain-text
 * fallback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace VelmeRex.Dodalu.App.Views;

internal static class CardSummaryMarkdown
{
    /// <summary>
    /// Builds a TextBlock with Markdig-rendered inlines (bold, italic, underline, strikethrough).
    /// </summary>
    public static Control Create(string markdown, int maxDisplayLength, double fontSize, IBrush foreground, string? inkClass = null)
    {
        // The TextBlock also clips the display to six wrapped lines with an ellipsis, independent
        // of the character budget.
        var block = new TextBlock
        {
            FontSize = fontSize,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 6,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // inkClass becomes a style class so styles can target this block; blank values are
        // ignored.
        if (!string.IsNullOrWhiteSpace(inkClass))
        {
            block.Classes.Add(inkClass);
        }

        // Blank input returns the empty, already styled block without parsing.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return block;
        }

        // The budget counts visible characters plus one per line break, clamped to at least 1.
        // Example: budget 10 and "**Hello** world" yields bold "Hello" (5 left), then " worl",
        // leaving 0.
        var remaining = Math.Max(1, maxDisplayLength);
        var inlines = new InlineCollection();
        var document = Markdig.Markdown.Parse(markdown.Trim(), Pipeline);
        var first = true;
        foreach (var child in document)
        {
            if (remaining <= 0)
            {
                break;
            }

            // Top-level blocks are separated by a line break, which is charged against the budget
            // before the next block is added.
            if (!first)
            {
                AppendLineBreak(inlines, ref remaining);
            }

            first = false;
            AppendBlock(child, inlines, ref remaining);
        }

        // Blocks that carry no inline text produce no inlines; the plain-text conversion is then
        // shown instead, cut at the unclamped maxDisplayLength.
        if (inlines.Count == 0)
        {
            block.Text = TruncatePlain(markdown, maxDisplayLength);
            return block;
        }

        block.Inlines = inlines;
        return block;
    }

    public static string TruncatePlain(string markdown, int maxDisplayLength)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return "";
        }

        // Markdig's plain-text renderer strips the markup before cutting, so the limit counts
        // rendered characters, not Markdown syntax.
        var plain = Markdig.Markdown.ToPlainText(markdown.Trim(), Pipeline).Trim();
        return plain.Length <= maxDisplayLength ? plain : plain[..maxDisplayLength];
    }

    private static void AppendBlock(MarkdownObject block, InlineCollection inlines, ref int remaining)
    {
        // Specific block types are matched before the general LeafBlock and ContainerBlock cases,
        // since lists, list items, paragraphs and headings are themselves leaf or container
        // blocks; leaf blocks without inline content match nothing and add nothing.
        switch (block)
        {
            case ParagraphBlock paragraph:
                AppendContainer(paragraph.Inline, inlines, ref remaining);
                break;
            case HeadingBlock heading:
                AppendContainer(heading.Inline, inlines, ref remaining);
                break;
            case ListBlock list:
                AppendList(list, inlines, ref remaining);
                break;
            case ListItemBlock item:
                AppendListItemBody(item, inlines, ref remaining);
                break;
            case LeafBlock leaf when leaf.Inline != null:
                AppendContainer(leaf.Inline, inlines, ref remaining);
                break;
            // Other containers, such as quotes, flatten their children with line breaks between
            // them, the same way Create treats top-level blocks.
            case ContainerBlock container:
            {
                var first = true;
                foreach (var child in container)
                {
                    if (remaining <= 0)
                    {
                        break;
                    }

                    if (!first)
                    {
                        AppendLineBreak(inlines, ref remaining);
                    }

                    first = false;
                    AppendBlock(child, inlines, ref remaining);
                }

                break;
            }
        }
    }

    private static void AppendList(ListBlock list, InlineCollection inlines, ref int remaining)
    {
        // Numbering starts at the list's own start value when it parses as a positive integer,
        // otherwise at 1. Example: a list starting "3." prefixes its items "3. ", "4. ".
        var ordinal = 1;
        if (list.IsOrdered && int.TryParse(list.OrderedStart, out var start) && start > 0)
        {
            ordinal = start;
        }

        var first = true;
        foreach (var child in list)
        {
            // Non-item children are skipped; once the budget is spent the loop keeps going but
            // adds nothing.
            if (child is not ListItemBlock item || remaining <= 0)
            {
                continue;
            }

            if (!first)
            {
                AppendLineBreak(inlines, ref remaining);
            }

            first = false;
            // The bullet or number prefix is charged against the budget like any other text.
            var prefix = list.IsOrdered ? $"{ordinal}. " : "• ";
            AppendLiteral(inlines, prefix, ref remaining);
            AppendListItemBody(item, inlines, ref remaining);
            ordinal++;
        }
    }

    private static void AppendListItemBody(ListItemBlock item, InlineCollection inlines, ref int remaining)
    {
        var first = true;
        foreach (var child in item)
        {
            if (remaining <= 0)
            {
                return;
            }

            // Paragraphs within one item are joined by a space so the item stays on one line,
            // while a nested list starts on a new line.
            if (!first)
            {
                if (child is ListBlock)
                {
                    AppendLineBreak(inlines, ref remaining);
                }
                else
                {
                    AppendLiteral(inlines, " ", ref remaining);
                }
            }

            first = false;
            AppendBlock(child, inlines, ref remaining);
        }
    }

    private static void AppendContainer(ContainerInline? container, InlineCollection inlines, ref int remaining)
    {
        if (container == null || remaining <= 0)
        {
            return;
        }

        // Inline children are walked as a linked list via FirstChild and NextSibling.
        for (var child = container.FirstChild; child != null; child = child.NextSibling)
        {
            if (remaining <= 0)
            {
                break;
            }

            AppendInline(child, inlines, ref remaining);
        }
    }

    private static void AppendInline(Markdig.Syntax.Inlines.Inline inline, InlineCollection inlines, ref int remaining)
    {
        switch (inline)
        {
            case LiteralInline literal:
                AppendLiteral(inlines, literal.Content.ToString(), ref remaining);
                break;
            case CodeInline code:
                AppendLiteral(inlines, code.Content, ref remaining, monospace: true);
                break;
            // Hard breaks become real line breaks; soft breaks, which are only source line wraps,
            // become a single space.
            case LineBreakInline lineBreak:
                if (lineBreak.IsHard)
                {
                    AppendLineBreak(inlines, ref remaining);
                }
                else
                {
                    AppendLiteral(inlines, " ", ref remaining);
                }

                break;
            case EmphasisInline emphasis:
            {
                // Children render into a separate span so the emphasis style applies to all of
                // them.
                var span = new Span();
                ApplyEmphasisStyle(span, emphasis);
                // A copy of the budget lets the amount the span consumed be measured, so an empty
                // span is dropped instead of added.
                var innerRemaining = remaining;
                AppendContainer(emphasis, span.Inlines, ref innerRemaining);
                var consumed = remaining - innerRemaining;
                remaining = innerRemaining;
                if (consumed > 0)
                {
                    inlines.Add(span);
                }

                break;
            }
            case LinkInline link:
                // A link with no text shows its URL; otherwise only its text is shown and the
                // target is not kept.
                if (link.FirstChild == null)
                {
                    AppendLiteral(inlines, link.Url ?? "", ref remaining);
                }
                else
                {
                    AppendContainer(link, inlines, ref remaining);
                }

                break;
            case ContainerInline container:
                AppendContainer(container, inlines, ref remaining);
                break;
        }
    }

    private static void ApplyEmphasisStyle(Span span, EmphasisInline emphasis)
    {
        // "++" underlines and "~~" strikes through; "*" and "_" give bold for double and italic
        // for single delimiters. Every other delimiter, including single "+" or "~", falls to the
        // default, which uses the same bold/italic rule.
        switch (emphasis.DelimiterChar)
        {
            case '+' when emphasis.DelimiterCount >= 2:
                span.TextDecorations = TextDecorations.Underline;
                break;
            case '~' when emphasis.DelimiterCount >= 2:
                span.TextDecorations = TextDecorations.Strikethrough;
                break;
            case '*':
            case '_':
                if (emphasis.DelimiterCount >= 2)
                {
                    span.FontWeight = FontWeight.Bold;
                }
                else
                {
                    span.FontStyle = FontStyle.Italic;
                }

                break;
            default:
                if (emphasis.DelimiterCount >= 2)
                {
                    span.FontWeight = FontWeight.Bold;
                }
                else
                {
                    span.FontStyle = FontStyle.Italic;
                }

                break;
        }
    }

    private static void AppendLineBreak(InlineCollection inlines, ref int remaining)
    {
        if (remaining <= 0)
        {
            return;
        }

        // A line break costs one unit of budget.
        remaining--;
        inlines.Add(new LineBreak());
    }

    private static void AppendLiteral(InlineCollection inlines, string text, ref int remaining, bool monospace = false)
    {
        if (string.IsNullOrEmpty(text) || remaining <= 0)
        {
            return;
        }

        // Text longer than the remaining budget is cut to fit, so the total never exceeds it.
        // Example: 4 left and "world" gives "worl" and 0 left.
        var chunk = text.Length <= remaining ? text : text[..remaining];
        remaining -= chunk.Length;
        var run = new Run(chunk);
        if (monospace)
        {
            // Code spans get a monospace font family list that falls back through the named fonts
            // to the generic monospace family.
            run.FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New, monospace");
        }

        inlines.Add(run);
    }

    /// <summary>
    /// Built once and shared by parsing and plain-text conversion; enables the extra emphasis
    /// delimiters that ApplyEmphasisStyle maps to underline and strikethrough.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseEmphasisExtras(EmphasisExtraOptions.Default)
        .Build();
}
