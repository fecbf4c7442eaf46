/*
 * Turns a markdown link href into zero, one or two project-relative path candidates, each carrying
 * the optional anchor after the first '#'. NormalizeHref unescapes the href and rejects URLs with
 * a file, http, https or mailto scheme, as well as rooted paths not starting with "/".
 * ResolveCandidates then tries the path against the current document's directory first and against
 * the project root second, dropping a duplicate case-insensitively. CollapseRelativeSegments is
 * the shared core: it returns null when ".." climbs above the root or no segment remains, and
 * every caller treats that as no result.
 */
using System.IO;

namespace VelmeRex.MetalOculus.Avalonia;

public readonly record struct ResolvedMarkdownDocumentLink(string RelativePath, string? Anchor);

/// <summary>
/// Resolves relative local markdown document links to project-relative paths.
/// </summary>
public static class MarkdownDocumentLinkResolver
{
    public static ResolvedMarkdownDocumentLink? Resolve(string? currentDocumentRelativePath, string? href)
    {
        IReadOnlyList<ResolvedMarkdownDocumentLink> candidates =
            ResolveCandidates(currentDocumentRelativePath, href);
        // The document-relative candidate, when present, is always first, so it wins here.
        return candidates.Count > 0 ? candidates[0] : null;
    }

    public static IReadOnlyList<ResolvedMarkdownDocumentLink> ResolveCandidates(string? currentDocumentRelativePath, string? href)
    {
        string? normalizedHref = NormalizeHref(href);
        if (normalizedHref == null)
            return Array.Empty<ResolvedMarkdownDocumentLink>();

        // Splits on the first '#' only, so "a.md#x#y" gives the anchor "x#y"; a bare "#top" leaves
        // an empty path and yields no candidates.
        string[] split = normalizedHref.Split('#', 2);
        string path = split[0];
        string? anchor = split.Length == 2 ? NormalizeAnchor(split[1]) : null;
        if (string.IsNullOrWhiteSpace(path))
            return Array.Empty<ResolvedMarkdownDocumentLink>();

        // Example: current "docs/guide/intro.md" and href "../api/x.md#setup" give "docs/api/x.md"
        // with anchor "setup"; the root form "../api/x.md" collapses to null, so only one
        // candidate results.
        string pathForResolve = path.TrimStart('/');
        var results = new List<ResolvedMarkdownDocumentLink>();

        string? relativeToDocument =
            ResolveRelativeToCurrentDocument(currentDocumentRelativePath, pathForResolve);
        if (!string.IsNullOrWhiteSpace(relativeToDocument) && IsPathInsideProjectRoot(relativeToDocument))
            results.Add(new ResolvedMarkdownDocumentLink(relativeToDocument, anchor));

        string? pathFromRoot = NormalizeRelativeProjectPath(pathForResolve);
        if (!string.IsNullOrWhiteSpace(pathFromRoot) && IsPathInsideProjectRoot(pathFromRoot) &&
            !results.Any(r => string.Equals(r.RelativePath, pathFromRoot, StringComparison.OrdinalIgnoreCase)))
            results.Add(new ResolvedMarkdownDocumentLink(pathFromRoot, anchor));

        return results;
    }

    public static string NormalizeRelativeProjectPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "";

        // Strips any anchor and leading slashes; an unresolvable path becomes "" rather than null.
        string normalized = path.Split('#', 2)[0].Trim().Replace('\\', '/').TrimStart('/');
        return CollapseRelativeSegments(normalized) ?? "";
    }

    private static string? NormalizeHref(string? href)
    {
        if (string.IsNullOrWhiteSpace(href))
            return null;

        string normalized = Uri.UnescapeDataString(href.Trim()).Replace('\\', '/');
        if (normalized.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ||
            IsUnsafeRootedPath(normalized))
        {
            return null;
        }

        return normalized;
    }

    private static bool IsUnsafeRootedPath(string path)
    {
        // Example: "C:/docs/a.md" is rejected where the platform treats it as rooted, while
        // "/docs/a.md" passes and is later read from the project root.
        return Path.IsPathRooted(path) &&
               !path.StartsWith("/", StringComparison.Ordinal) &&
               !path.StartsWith("./", StringComparison.Ordinal);
    }

    private static string? ResolveRelativeToCurrentDocument(string? currentDocumentRelativePath, string path)
    {
        string currentDirectory = GetRelativeDirectory(
            NormalizeRelativeProjectPath(currentDocumentRelativePath ?? ""));
        string combined = string.IsNullOrEmpty(currentDirectory)
            ? path
            : currentDirectory + "/" + path;
        return CollapseRelativeSegments(combined.Replace('\\', '/'));
    }

    private static string GetRelativeDirectory(string relativeFilePath)
    {
        string normalized = relativeFilePath.Replace('\\', '/');
        int lastSlash = normalized.LastIndexOf('/');
        // "docs/a.md" gives "docs"; "a.md" gives "", so the href is used unchanged.
        return lastSlash < 0 ? "" : normalized[..lastSlash];
    }

    private static string? CollapseRelativeSegments(string path)
    {
        string[] segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var stack = new List<string>();
        foreach (string segment in segments)
        {
            if (segment == ".")
                continue;
            if (segment == "..")
            {
                // ".." past the top makes the whole path invalid rather than being clamped.
                if (stack.Count == 0)
                    return null;
                stack.RemoveAt(stack.Count - 1);
                continue;
            }

            stack.Add(segment);
        }

        // Paths such as "./" or "a/.." leave nothing and return null.
        return stack.Count == 0 ? null : string.Join('/', stack);
    }

    private static bool IsPathInsideProjectRoot(string relativePath)
    {
        string? normalized = CollapseRelativeSegments(relativePath);
        // Anything under the ".dodalu" folder is refused, case-insensitively.
        return !string.IsNullOrWhiteSpace(normalized) &&
               !normalized.StartsWith(".dodalu/", StringComparison.OrdinalIgnoreCase);
    }

    private static string? NormalizeAnchor(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
