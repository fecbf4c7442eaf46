/*
 * Links a board card to a Markdown spec document inside its project, then reads and writes that
 * document. EnsureDocumentAsync reloads the card from saved project state and normalizes its
 * backing path. It creates the file with a heading and summary when the file is missing or empty,
 * then saves a changed path through the mediator or directly to state. The static helpers clean up
 * user-entered spec paths and build starter Markdown.
 */
using System.Text;
using System.Text.RegularExpressions;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.MetalChain;
namespace VelmeRex.Dodalu.App.Services;
public sealed class CardDocumentService
{
    private readonly DodaluProjectService _projects;
    private readonly IMediator? _mediator;
    public CardDocumentService(DodaluProjectService projects, IMediator? mediator = null)
    { _projects = projects; _mediator = mediator; }
    public async Task<CardDocumentInfo> EnsureDocumentAsync(string projectRoot, CardRecord card)
    {
        if (string.IsNullOrWhiteSpace(card.Id)) throw new InvalidOperationException("Card is missing an id.");
        var state = await _projects.LoadStateAsync(projectRoot);
        // The passed card supplies only its id. Every other value comes from freshly loaded state,
        // matched by id ignoring case.
        var stateCard = state.Cards.FirstOrDefault(candidate => string.Equals(candidate.Id, card.Id, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Card '{card.Id}' no longer exists on the Dodalu Board.");
        // A card without a versioned Markdown path throws before anything is written.
        if (!BackingDocumentConventions.IsVersionedMarkdownPath(stateCard.BackingDoc))
            throw new InvalidOperationException("This card has no Spec path. Set Spec on the card to create or link a Markdown document.");
        var relative = BackingDocumentConventions.NormalizePath(stateCard.BackingDoc ?? "");
        var boardChanged = false;
        // The comparison is ordinal, so even a difference in case or slash style counts as a
        // change and is written back.
        if (!string.Equals(stateCard.BackingDoc, relative, StringComparison.Ordinal))
        {
            stateCard.BackingDoc = relative;
            boardChanged = true;
        }
        var absolute = ResolveProjectRelativePath(projectRoot, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);
        // Existing non-empty files are never overwritten. A zero-byte file is treated as missing
        // and gets the starter content.
        if (!File.Exists(absolute) || new FileInfo(absolute).Length == 0)
        {
            var content = BuildInitialDocument(stateCard);
            await File.WriteAllTextAsync(absolute, content, Encoding.UTF8);
        }
        // The board is saved only after the document exists. With a mediator, only Id and
        // BackingDoc go out as an update; without one, the whole loaded state is saved.
        if (boardChanged)
        {
            if (_mediator is not null)
                await _mediator.Send(new UpdateCardRequest(projectRoot, new BoardCardInput { Id = stateCard.Id, BackingDoc = stateCard.BackingDoc }));
            else await _projects.SaveStateAsync(projectRoot, state);
        }
        return new CardDocumentInfo(stateCard.Id, stateCard.Title, relative, absolute);
    }
    public async Task<string> ReadMarkdownAsync(CardDocumentInfo document)
        => await File.ReadAllTextAsync(document.AbsolutePath, Encoding.UTF8);
    public async Task WriteMarkdownAsync(CardDocumentInfo document, string markdown)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(document.AbsolutePath)!);
        // A null markdown argument writes an empty file.
        await File.WriteAllTextAsync(document.AbsolutePath, markdown ?? string.Empty, Encoding.UTF8);
    }
    public static string? NormalizeSpecPath(string? path, string? documentsDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // For example, a bare "My Spec.md" becomes the normalized spec documents directory, then
        // "/my-spec.md". Values without .md are returned only trimmed and slash-cleaned.
        var value = path.Trim().Replace('\\', '/').TrimStart('/');
        if (!value.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) return value;
        if (!value.Contains('/')) return $"{DodaluBoardRules.NormalizeSpecDocumentsDirectory(documentsDirectory)}/{SanitizeFileName(Path.GetFileNameWithoutExtension(value))}.md";
        return BackingDocumentConventions.IsVersionedMarkdownPath(value) ? BackingDocumentConventions.NormalizePath(value) : value;
    }
    public static string BuildInitialSpecMarkdown(string? title, string? summary, string? fallbackTitle = null)
    {
        var sb = new StringBuilder();
        // The title falls back to fallbackTitle, then to "Card". The output always ends with a
        // blank line after the heading.
        var resolvedTitle = !string.IsNullOrWhiteSpace(title) ? title.Trim() : fallbackTitle ?? "Card";
        sb.Append("# ").AppendLine(resolvedTitle);
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(summary))
        {
            sb.AppendLine(summary.Trim());
            sb.AppendLine();
        }
        return sb.ToString();
    }
    /// <summary>
    /// Rooted paths are returned unchanged. Relative ones are joined to projectRoot, with forward
    /// slashes converted, and then made absolute.
    /// </summary>
    private static string ResolveProjectRelativePath(string projectRoot, string path)
        => Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(projectRoot, path.Replace('/', Path.DirectorySeparatorChar)));
    private static string BuildInitialDocument(CardRecord card)
    {
        var sb = new StringBuilder();
        // A blank title falls back to the card id here, unlike BuildInitialSpecMarkdown.
        sb.Append("# ").AppendLine(string.IsNullOrWhiteSpace(card.Title) ? card.Id : card.Title);
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(card.Summary))
        {
            sb.AppendLine(card.Summary.Trim());
            sb.AppendLine();
        }
        return sb.ToString();
    }
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        // Lowercases the name and turns invalid and whitespace characters into '-'. For example,
        // "My  Spec" becomes "my--spec", which the next line collapses to "my-spec"; a name that
        // ends up empty becomes "card".
        var s = new string(value.Trim().ToLowerInvariant().Select(ch => invalid.Contains(ch) || char.IsWhiteSpace(ch) ? '-' : ch).ToArray());
        s = Regex.Replace(s, "-{2,}", "-", RegexOptions.CultureInvariant).Trim('-');
        return string.IsNullOrWhiteSpace(s) ? "card" : s;
    }
}
