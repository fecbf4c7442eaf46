using VelmeRex.Dodalu.Core.Commands;

namespace VelmeRex.Dodalu.Core.Tests;

public sealed class AttachmentTests
{
    [Fact]
    public async Task Link_list_and_unlink_a_project_file()
    {
        using var board = new TestBoard();
        var card = await board.CardAsync("Card");
        Directory.CreateDirectory(Path.Combine(board.Root, "art"));
        File.WriteAllText(Path.Combine(board.Root, "art", "logo.png"), "png");

        // A backslash path is stored with forward slashes, as "art/logo.png".
        var linked = await board.Send(new LinkCardAttachmentRequest(board.Root, card.Id, "art\\logo.png"));
        // An absolute path inside the board resolves to the same relative path, so it counts as
        // already linked instead of adding a second entry.
        var again = await board.Send(new LinkCardAttachmentRequest(board.Root, card.Id, Path.Combine(board.Root, "art", "logo.png")));
        var listed = await board.Send(new ListCardAttachmentsRequest(board.Root, card.Id));
        var unlinked = await board.Send(new UnlinkCardAttachmentRequest(board.Root, card.Id, "art/logo.png"));

        Assert.Equal((true, false, "art/logo.png", "link"), (linked.Linked, linked.AlreadyLinked, linked.Attachment!.Path, linked.Attachment.Source));
        Assert.Equal((false, true), (again.Linked, again.AlreadyLinked));
        Assert.Equal((1, "art/logo.png"), (listed.Count, listed.Attachments[0].Path));
        Assert.True(unlinked.Removed);
        // Removing the last attachment leaves the list null, not empty.
        Assert.Null(unlinked.Card.Attachments);
        // Unlinking only drops the reference. The file stays on disk.
        Assert.True(File.Exists(Path.Combine(board.Root, "art", "logo.png")));
        // Linking ensures the card's spec first and records its path.
        Assert.Equal($"docs/dodalu/cards/{card.Id}.md", unlinked.Card.BackingDoc);
        Assert.StartsWith("# Card", board.Read($"docs/dodalu/cards/{card.Id}.md"));
        // Linking a file that does not exist is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            board.Send(new LinkCardAttachmentRequest(board.Root, card.Id, "missing.txt")));
    }
}
