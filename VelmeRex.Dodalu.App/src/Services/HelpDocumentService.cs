/*
 * Turns help links into a fixed set of flat markdown page names and loads their text. Loading
 * tries the Avalonia asset pack first and then a few folders near the running assembly.
 * NormalizePageName reduces a link such as "./Cards#tags" to "cards.md". TryLoad accepts the
 * result only if KnownPages contains it, then reads the page and derives a title. LoadRequired and
 * Index raise FileNotFoundException on a miss, while TryLoad only returns false.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Loads bundled user-guide markdown (from <c>Help/*.md</c> embedded resources).
/// </summary>
public sealed class HelpDocumentService
{
    public const string IndexFileName = "index.md";
    public const string BoardsPage = "boards.md";
    public const string BoardPage = "board.md";
    public const string ResourcePrefix = "avares://Dodalu/Help/";

    /// <summary>
    /// Allow-list of pages: a normalized name outside it fails TryLoad before any resource or file
    /// is touched.
    /// </summary>
    private static readonly HashSet<string> KnownPages = new(StringComparer.OrdinalIgnoreCase)
    {
        IndexFileName,
        "workflows.md",
        BoardsPage,
        BoardPage,
        "cards.md",
        "buckets.md",
        "stages.md",
        "specs.md",
        "attachments.md",
        "tags.md",
        "appearance.md",
        "agents-mcp.md",
        "settings.md",
        "shortcuts.md"
    };

    public HelpDocumentInfo Index => LoadRequired(IndexFileName);

    public bool TryLoad(string? relativePath, out HelpDocumentInfo document)
    {
        // The out value is assigned even on failure so the method compiles, but callers must check
        // the return value before using it.
        document = default!;
        var normalized = NormalizePageName(relativePath);
        if (normalized is null || !KnownPages.Contains(normalized))
            return false;

        if (!TryReadResource(normalized, out var markdown))
            return false;

        document = new HelpDocumentInfo(normalized, TitleFromFileName(normalized), markdown);
        return true;
    }

    public HelpDocumentInfo LoadRequired(string relativePath)
    {
        if (!TryLoad(relativePath, out var document))
            throw new FileNotFoundException($"Help page '{relativePath}' was not found in the app pack.");
        return document;
    }

    public static string? NormalizePageName(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return null;

        var path = relativePath.Trim().Replace('\\', '/');
        // Drops any fragment, so "Cards.md#tags" keeps only "Cards.md"; NormalizeAnchor reads the
        // fragment separately.
        var anchor = path.Split('#', 2, StringSplitOptions.None)[0].Trim();
        anchor = anchor.TrimStart('/');
        if (anchor.StartsWith("./", StringComparison.Ordinal))
            anchor = anchor[2..];

        // Rejects "..", any subfolder and rooted paths, so only flat names resolve; "sub/cards"
        // and "C:\\x" both return null.
        if (anchor.Contains("..", StringComparison.Ordinal) || anchor.Contains('/') || Path.IsPathRooted(anchor))
            return null;

        // A bare name such as "tags" becomes "tags.md" before lowercasing.
        if (!anchor.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            anchor += ".md";

        anchor = anchor.ToLowerInvariant();
        // A link to columns.md is redirected to stages.md.
        const string oldBucketFile = "columns.md";
        if (string.Equals(anchor, oldBucketFile, StringComparison.Ordinal))
            return "stages.md";
        return anchor;
    }

    /// <summary>
    /// Returns the trimmed text after the first '#', so "cards.md#Tags " gives "Tags"; a link with
    /// no fragment, or with an empty one, gives null.
    /// </summary>
    public static string? NormalizeAnchor(string? href)
    {
        if (string.IsNullOrWhiteSpace(href))
            return null;
        var trimmed = href.Trim().Replace('\\', '/');
        var parts = trimmed.Split('#', 2, StringSplitOptions.None);
        if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[1]))
            return null;
        return parts[1].Trim();
    }

    private static string TitleFromFileName(string fileName)
    {
        if (string.Equals(fileName, IndexFileName, StringComparison.OrdinalIgnoreCase))
            return "Help";
        if (string.Equals(fileName, "agents-mcp.md", StringComparison.OrdinalIgnoreCase))
            return "Agents & MCP";
        if (string.Equals(fileName, "workflows.md", StringComparison.OrdinalIgnoreCase))
            return "Ways to use Dodalu";

        // Pages with no fixed title are split on hyphens. Parts longer than three letters, or
        // "mcp", get a capital first letter, and shorter parts are fully uppercased, so
        // "ui-tips.md" would give "UI Tips".
        var stem = Path.GetFileNameWithoutExtension(fileName);
        return string.Join(' ', stem.Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Length > 3 || string.Equals(part, "mcp", StringComparison.OrdinalIgnoreCase)
                ? char.ToUpperInvariant(part[0]) + part[1..]
                : part.ToUpperInvariant()));
    }

    private static bool TryReadResource(string fileName, out string markdown)
    {
        markdown = "";
        var uri = new Uri($"{ResourcePrefix}{fileName}");
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(uri);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            markdown = reader.ReadToEnd();
            return true;
        }
        catch
        {
            // Fallback when running from source tree without asset pack (e.g. some tooling entry points).
            return TryReadFromSourceTree(fileName, out markdown);
        }
    }

    private static bool TryReadFromSourceTree(string fileName, out string markdown)
    {
        markdown = "";
        try
        {
            // Assembly.Location can be empty, for example in a single-file build, and then no
            // candidate path can be built, so the result is false.
            var assemblyDir = Path.GetDirectoryName(typeof(HelpDocumentService).Assembly.Location);
            if (string.IsNullOrWhiteSpace(assemblyDir))
                return false;

            // Candidates are tried in order: Help beside the assembly, three folders up, then four
            // up into the app project; the first existing file wins.
            var candidates = new[]
            {
                Path.Combine(assemblyDir, "Help", fileName),
                Path.GetFullPath(Path.Combine(assemblyDir, "..", "..", "..", "Help", fileName)),
                Path.GetFullPath(Path.Combine(assemblyDir, "..", "..", "..", "..", "VelmeRex.Dodalu.App", "Help", fileName))
            };

            foreach (var path in candidates)
            {
                if (!File.Exists(path))
                    continue;
                markdown = File.ReadAllText(path);
                return true;
            }
        }
        catch
        {
            // ignore fallback failures
        }

        return false;
    }
}

/// <summary>
/// Holds the normalized file name, the derived display title and the full markdown text.
/// </summary>
public sealed record HelpDocumentInfo(string RelativePath, string Title, string Markdown);
