using Avalonia.Input;
using VelmeRex.Dodalu.Core;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Markdown links for a drop on a card document when nothing may be copied: an attachment dragged
/// from a card, or files that already lie inside the project.
/// </summary>
public static class AttachmentDropMarkdown
{
    public static bool CanAcceptDataTransfer(IDataTransfer? dataTransfer, string projectRoot) =>
        RelativePaths(dataTransfer, projectRoot).Count > 0;

    /// <summary>One link a line, or null when nothing in the drop can be linked.</summary>
    public static string? TryBuildFromDataTransfer(IDataTransfer? dataTransfer, string projectRoot)
    {
        var paths = RelativePaths(dataTransfer, projectRoot);
        return paths.Count == 0
            ? null
            : string.Join("\n", paths.Select(CardSpecPasteService.BuildMarkdownForRelativePath));
    }

    private static IReadOnlyList<string> RelativePaths(IDataTransfer? dataTransfer, string projectRoot)
    {
        if (CardAttachmentDrag.TryParseDataTransfer(dataTransfer, out var attachmentPath))
            return [attachmentPath];

        var paths = new List<string>();
        foreach (var absolute in AttachmentInputPaths.FromDataTransfer(dataTransfer))
        {
            if (CardAttachmentService.TryGetProjectRelativePath(projectRoot, absolute, out var relative))
                paths.Add(relative);
        }

        return paths;
    }
}
