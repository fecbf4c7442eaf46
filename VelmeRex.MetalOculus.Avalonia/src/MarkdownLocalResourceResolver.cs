using System.IO;
using System.Text.RegularExpressions;

namespace VelmeRex.MetalOculus.Avalonia;

/// <summary>
/// Resolves local image resources referenced by markdown to files on disk.
/// </summary>
public static class MarkdownLocalResourceResolver
{
    /// <summary>
    /// The url group cannot contain ')', so matching ends at the first closing parenthesis.
    /// </summary>
    private static readonly Regex MarkdownImage = new(
        @"!\[(?<alt>[^\]]*)\]\((?<url>[^)]+)\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Rewrites local markdown image URLs that resolve to an existing file into absolute
    /// <c>file://</c> URIs. Remote, data and mailto URLs are left unchanged.
    /// </summary>
    public static string LinkifyLocalImages(string markdown, string projectRoot, string specAbsolutePath)
    {
        if (string.IsNullOrEmpty(markdown) || string.IsNullOrWhiteSpace(projectRoot) ||
            string.IsNullOrWhiteSpace(specAbsolutePath))
        {
            return markdown;
        }

        string projectFull = Path.GetFullPath(projectRoot);
        string specFull = Path.GetFullPath(specAbsolutePath);
        // GetDirectoryName returns null for a filesystem root, in which case the project root
        // stands in.
        string specDir = Path.GetDirectoryName(specFull) ?? projectFull;

        return MarkdownImage.Replace(markdown,
            match =>
            {
                string url = match.Groups["url"].Value.Trim();
                if (IsRemoteOrDataUrl(url))
                    return match.Value;

                string? resolved = TryResolveLocalPath(url, projectFull, specDir);
                // Images that resolve to no existing file keep their original text.
                if (resolved == null || !File.Exists(resolved))
                    return match.Value;

                // Uri turns the full path into an escaped form, e.g. a space becomes "%20".
                string absoluteUrl = new Uri(resolved).AbsoluteUri;
                return $"![{match.Groups["alt"].Value}]({absoluteUrl})";
            });
    }

    /// <summary>
    /// Resolves a markdown image URL to a full path on disk.
    /// </summary>
    public static string? TryResolveLocalPath(string url, string projectRoot, string specDirectory)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        string trimmed = url.Trim();
        if (IsRemoteOrDataUrl(trimmed))
            return null;

        if (Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? fileUri) && fileUri.IsFile)
        {
            string localPath = Uri.UnescapeDataString(fileUri.LocalPath);
            if (!File.Exists(localPath))
                return null;
            return Path.GetFullPath(localPath);
        }

        if (trimmed.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri) && uri.IsFile)
            {
                string localPath = Uri.UnescapeDataString(uri.LocalPath);
                if (!File.Exists(localPath))
                    return null;
                return Path.GetFullPath(localPath);
            }

            // A "file:" string that does not parse is not retried as a relative path.
            return null;
        }

        // The project root wins over the spec directory: for "images/a.png" with the spec in
        // "docs", "images/a.png" under the root is preferred and "docs/images/a.png" is used only
        // when the first is missing.
        string fromProjectRoot = Path.GetFullPath(Path.Combine(
            projectRoot,
            trimmed.Replace('/', Path.DirectorySeparatorChar)));
        if (File.Exists(fromProjectRoot))
            return fromProjectRoot;

        string fromSpecDir = Path.GetFullPath(Path.Combine(
            specDirectory,
            trimmed.Replace('/', Path.DirectorySeparatorChar)));
        return File.Exists(fromSpecDir) ? fromSpecDir : null;
    }

    private static bool IsRemoteOrDataUrl(string url)
    {
        // Also covers mailto so such links are never treated as file paths.
        return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
    }
}
