using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Local file paths offered by a clipboard or a drag-and-drop: files only, not folders, and only
/// items that have a path on this machine.
/// </summary>
public static class AttachmentInputPaths
{
    public static async Task<IReadOnlyList<string>> FromClipboardAsync(IClipboard clipboard) =>
        ToLocalFilePaths(await clipboard.TryGetFilesAsync());

    public static IReadOnlyList<string> FromDataTransfer(IDataTransfer? dataTransfer) =>
        ToLocalFilePaths(dataTransfer?.TryGetFiles());

    private static IReadOnlyList<string> ToLocalFilePaths(IEnumerable<IStorageItem>? items) =>
        (items ?? [])
            .OfType<IStorageFile>()
            .Select(item => item.TryGetLocalPath())
            .OfType<string>()
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
