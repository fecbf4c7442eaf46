/*
 * Shows and edits a card's attachment list inside the card editor's popup. Configure supplies the
 * project, card and document folder plus the callbacks, and resets the local list from copies of
 * the initial attachments. After each add, paste, remove, face toggle or move, the section calls
 * the matching callback, updates its own list and rebuilds every row. Files from outside the
 * project are sized and confirmed before copying. Pickers and dialogs run with the popup's light
 * dismiss turned off, then back on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using static VelmeRex.Dodalu.Core.AttachmentCopySizing;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// The card editor's attachment list: add files, paste files or an image, remove, show an image on
/// the card face and reorder. Every change goes through the callbacks given to
/// <see cref="Configure"/>; the list is kept in step with what they report.
/// </summary>
public sealed class CardAttachmentsSection : UserControl
{
    /// <summary>
    /// Local copies; toggling the face flag changes these objects, not the ones passed to
    /// Configure.
    /// </summary>
    private readonly List<CardAttachment> _attachments = [];
    private readonly StackPanel _rows = new() { Spacing = 4 };
    private readonly Button _addButton = new() { Content = "Add…", Padding = new Thickness(10, 2) };
    /// <summary>
    /// Empty until Configure runs; before that the callbacks are null, so paste and the add button
    /// do nothing.
    /// </summary>
    private string _projectRoot = "";
    private string _cardId = "";
    private string _specDocumentsDirectory = "";
    private Func<IReadOnlyList<string>, string, Task<IReadOnlyList<CardAttachment>>>? _addFilesAsync;
    private Func<byte[], string, Task<CardAttachment>>? _addPasteAsync;
    private Func<string, bool, Task>? _removeAsync;
    private Func<string, bool, Task>? _setShowOnFaceAsync;
    private Func<IReadOnlyList<Entry>, Control, Task<bool>>? _confirmCopyAsync;
    private Func<IReadOnlyList<string>, Task>? _reorderAsync;
    private Func<Task>? _disableLightDismiss;
    private Func<Task>? _enableLightDismiss;

    public CardAttachmentsSection()
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(new TextBlock { Text = "Attachments", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(_addButton, 1);
        header.Children.Add(_addButton);
        _addButton.Click += async (_, _) => await PickFilesAsync();
        Content = new StackPanel { Spacing = 6, Children = { header, _rows } };
    }

    public void Configure(
        string projectRoot,
        string cardId,
        string specDocumentsDirectory,
        IEnumerable<CardAttachment>? initialAttachments,
        Func<IReadOnlyList<string>, string, Task<IReadOnlyList<CardAttachment>>> addFilesAsync,
        Func<byte[], string, Task<CardAttachment>> addPasteAsync,
        Func<string, bool, Task> removeAsync,
        Func<string, bool, Task>? setShowOnFaceAsync,
        Func<IReadOnlyList<Entry>, Control, Task<bool>>? confirmCopyAsync,
        Func<IReadOnlyList<string>, Task>? reorderAsync,
        Func<Task> disableLightDismiss,
        Func<Task> enableLightDismiss)
    {
        _projectRoot = projectRoot;
        _cardId = cardId;
        _specDocumentsDirectory = specDocumentsDirectory;
        _addFilesAsync = addFilesAsync;
        _addPasteAsync = addPasteAsync;
        _removeAsync = removeAsync;
        _setShowOnFaceAsync = setShowOnFaceAsync;
        _confirmCopyAsync = confirmCopyAsync;
        _reorderAsync = reorderAsync;
        _disableLightDismiss = disableLightDismiss;
        _enableLightDismiss = enableLightDismiss;
        // Configure can run again for another card. The list is replaced rather than merged, and a
        // null initial list leaves it empty.
        _attachments.Clear();
        _attachments.AddRange((initialAttachments ?? []).Select(attachment => attachment.Clone()));
        RebuildRows();
    }

    /// <summary>
    /// Attaches what the clipboard holds: copied files first, else an image, saved as PNG. False
    /// when the section is not configured, the clipboard has neither, or the copy is declined.
    /// </summary>
    public async Task<bool> TryPasteAttachmentAsync()
    {
        // Null when the control is not in a visual tree, which makes the paste return false.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (_addFilesAsync is null || _addPasteAsync is null || clipboard is null)
            return false;

        // Copied files win over an image; the bitmap is only read when no file paths came back.
        var paths = await AttachmentInputPaths.FromClipboardAsync(clipboard);
        if (paths.Count > 0)
            return await AddFilesAsync(paths, "paste");

        var bitmap = await clipboard.TryGetBitmapAsync();
        if (bitmap is null)
            return false;
        await using var stream = new MemoryStream();
        // The bitmap is re-encoded as PNG in memory, which is why the extension passed below is
        // always .png.
        bitmap.Save(stream, PngBitmapEncoderOptions.Default);
        var bytes = stream.ToArray();
        // An empty encoding is rejected. The confirmation gets one entry with an empty path, the
        // label Pasted image and the byte count.
        if (bytes.Length == 0 || !await ConfirmCopyAsync([new Entry("", "Pasted image", bytes.Length)]))
            return false;

        // The attachment returned by the callback is appended, so the row shows what was stored.
        _attachments.Add(await _addPasteAsync(bytes, ".png"));
        RebuildRows();
        return true;
    }

    private async Task PickFilesAsync()
    {
        var provider = OwnerWindow()?.StorageProvider;
        if (provider is null || _addFilesAsync is null)
            return;

        // Starts empty because the lambda assigns it, and the compiler needs a value before the
        // later read.
        IReadOnlyList<IStorageFile> files = [];
        await WithLightDismissOffAsync(async () =>
            files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Attach files", AllowMultiple = true }));
        // Picked items without a local file path are dropped; if none remain, nothing is added.
        var paths = files.Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count > 0)
            await AddFilesAsync(paths, "picker");
    }

    /// <summary>
    /// Files from outside the project are copied in, so they are measured and confirmed first.
    /// </summary>
    private async Task<bool> AddFilesAsync(IReadOnlyList<string> paths, string source)
    {
        // Only paths outside the project root need copying; paths inside it are attached without a
        // prompt.
        var needsCopy = PathsNeedingCopy(_projectRoot, paths);
        // Declining the prompt cancels the whole add, including paths that need no copy.
        if (needsCopy.Count > 0 && !await ConfirmCopyAsync(AttachmentCopySizing.Measure(needsCopy)))
            return false;

        // Both callers return early when the add callback is null, which the null-forgiving call
        // relies on.
        var added = await _addFilesAsync!(paths, source);
        _attachments.AddRange(added);
        RebuildRows();
        // True only when the callback reported at least one new attachment.
        return added.Count > 0;
    }

    private async Task<bool> ConfirmCopyAsync(IReadOnlyList<Entry> entries)
    {
        // With no confirmation callback, copies go ahead without asking.
        if (_confirmCopyAsync is null)
            return true;
        var confirmed = false;
        // The add button is passed as the anchor for the confirmation.
        await WithLightDismissOffAsync(async () => confirmed = await _confirmCopyAsync(entries, _addButton));
        return confirmed;
    }

    private void RebuildRows()
    {
        // Every row is rebuilt so the indices baked into the move buttons match the current order.
        _rows.Children.Clear();
        for (var i = 0; i < _attachments.Count; i++)
            _rows.Children.Add(CreateRow(_attachments[i], i));
    }

    private Control CreateRow(CardAttachment attachment, int index)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var name = new TextBlock
        {
            Text = Path.GetFileName(attachment.Path.TrimEnd('/')),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            MaxWidth = 240
        };
        ToolTip.SetTip(name, attachment.Path);
        row.Children.Add(name);

        // Only images can be shown on the card face, and only one at a time.
        if (_setShowOnFaceAsync is not null && CardAttachmentService.IsImagePath(attachment.Path))
        {
            var face = new ToggleButton { Content = "Face", IsChecked = attachment.ShowOnFace, Padding = new Thickness(6, 1) };
            ToolTip.SetTip(face, "Show this image on the card");
            face.IsCheckedChanged += async (_, _) =>
            {
                // After the callback, only this attachment keeps the flag when showing, and every
                // flag is cleared when hiding. With three images and the second switched on, the
                // first and third turn off.
                var show = face.IsChecked == true;
                await _setShowOnFaceAsync(attachment.Path, show);
                foreach (var other in _attachments)
                    other.ShowOnFace = show && ReferenceEquals(other, attachment);
                // Rebuilt toggles get IsChecked before their handlers are attached, so the rebuild
                // does not fire this handler again.
                RebuildRows();
            };
            row.Children.Add(face);
        }

        if (_reorderAsync is not null)
        {
            row.Children.Add(CreateMoveButton("↑", index, index - 1));
            row.Children.Add(CreateMoveButton("↓", index, index + 1));
        }

        var remove = new Button { Content = "×", Padding = new Thickness(6, 1) };
        ToolTip.SetTip(remove, "Remove attachment");
        remove.Click += async (_, _) => await RemoveAsync(attachment, remove);
        row.Children.Add(remove);
        return row;
    }

    private Button CreateMoveButton(string label, int from, int to)
    {
        // Targets outside the list disable the button: row 0's up button aims at -1, and the last
        // row's down button aims at Count.
        var button = new Button { Content = label, Padding = new Thickness(6, 1), IsEnabled = to >= 0 && to < _attachments.Count };
        button.Click += async (_, _) =>
        {
            (_attachments[from], _attachments[to]) = (_attachments[to], _attachments[from]);
            RebuildRows();
            await _reorderAsync!(_attachments.Select(attachment => attachment.Path).ToList());
        };
        return button;
    }

    /// <summary>
    /// A file the board keeps in the card's own folder may be deleted or only unlinked, so the user
    /// chooses; a linked file elsewhere is only unlinked.
    /// </summary>
    private async Task RemoveAsync(CardAttachment attachment, Control launcher)
    {
        var deleteFile = false;
        // Only a file in the card's managed folder, with a window to host the dialog, offers the
        // delete-or-unlink choice; otherwise deleteFile stays false and the file is only unlinked.
        if (CardAttachmentService.IsDodaluManagedPath(_specDocumentsDirectory, _cardId, attachment.Path)
            && OwnerWindow() is { } owner)
        {
            var choice = AttachmentClearChoice.Cancel;
            await WithLightDismissOffAsync(async () => choice = await AttachmentClearDialog.ShowAsync(
                owner,
                Path.GetFileName(attachment.Path),
                string.Equals(attachment.Source, "paste", StringComparison.OrdinalIgnoreCase),
                DialogPlacementMode.NearLauncher,
                launcher));
            // Cancel leaves both the attachment and the file untouched.
            if (choice == AttachmentClearChoice.Cancel)
                return;
            deleteFile = choice == AttachmentClearChoice.DeleteFile;
        }

        // The callback runs before the local list changes, so if it throws, the row stays.
        await _removeAsync!(attachment.Path, deleteFile);
        _attachments.Remove(attachment);
        RebuildRows();
    }

    private async Task WithLightDismissOffAsync(Func<Task> action)
    {
        // The finally turns light dismiss back on even when the action throws.
        if (_disableLightDismiss is not null)
            await _disableLightDismiss();
        try
        {
            await action();
        }
        finally
        {
            if (_enableLightDismiss is not null)
                await _enableLightDismiss();
        }
    }

    /// <summary>
    /// The section sits in the card editor's popup, so the window is found through the popup's
    /// parent top levels.
    /// </summary>
    private Window? OwnerWindow()
    {
        var top = TopLevel.GetTopLevel(this);
        // Popups can nest, so parents are followed until a non-popup top level; anything other
        // than a Window gives null.
        while (top is PopupRoot popup)
            top = popup.ParentTopLevel;
        return top as Window;
    }
}
