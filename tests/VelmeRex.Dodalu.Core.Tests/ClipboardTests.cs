using Microsoft.Extensions.DependencyInjection;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core.Tests;

public sealed class ClipboardTests
{
    [Fact]
    public async Task A_copy_pasted_on_another_board_brings_its_tag_spec_attachment_and_estimate()
    {
        using var source = new TestBoard();
        using var target = new TestBoard();
        await source.Send(new ReplaceTagsRequest(source.Root, [new TagDefinition { Title = "Bug", Color = "#aa0000" }]));
        var card = await source.CardAsync("Copied", tags: ["bug"]);
        var attachments = source.Services.GetRequiredService<CardAttachmentService>();
        var outside = Path.Combine(TestBoard.TempRoot, Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllText(outside, "png");
        var added = await attachments.AddFilesAsync(source.Root, card.Id, [outside], "drop");
        File.WriteAllText(Path.Combine(source.Root, "docs/dodalu/cards", card.Id + ".md"), $"See ![x]({added[0].Path})");
        await source.Send(new SetCardInitialEstimateRequest(source.Root, card.Id, 4));
        await target.CardAsync("Already here");
        await target.Send(new UpdateBoardPreferencesRequest(target.Root, "specs", 160));
        await target.Send(new UpdateBoardFeaturesRequest(target.Root, new BoardFeatures { UseEffort = true }));
        var clipboard = source.Services.GetRequiredService<CardClipboardOperations>();

        var payload = CardClipboardPayload.TryParse((await clipboard.BuildPayloadAsync(source.Root, [card.Id], "copy")).ToJson())!;
        var result = await target.Services.GetRequiredService<CardClipboardOperations>().PasteAsync(
            target.Root, payload, new CardClipboardPasteTarget { Parent = CardParent.ForStage("doing") });

        Assert.True(result.Ok, string.Join("; ", result.Failures));
        Assert.False(result.WasSameBoardMove);
        var pasted = await target.FindAsync(Assert.Single(result.CreatedCardIds));
        Assert.Equal(("00002", "Copied", "doing", "bug"), (pasted.Id, pasted.Title, pasted.StageId, Assert.Single(pasted.Tags)));
        Assert.Equal("#aa0000", (await target.StateAsync()).Tags.Single().Color);
        var attachment = Assert.Single(pasted.Attachments!);
        Assert.True(File.Exists(Path.Combine(target.Root, attachment.Path)));
        Assert.Equal($"See ![x]({attachment.Path})", target.Read(pasted.BackingDoc!));
        Assert.Equal(4, (await target.Send(new GetCardEffortRequest(target.Root, pasted.Id))).Snapshot.InitialEstimate);
        Assert.NotNull(await source.FindAsync(card.Id));
    }

    [Fact]
    public async Task A_cut_pasted_on_its_own_board_moves_the_cards()
    {
        using var board = new TestBoard();
        var card = await board.CardAsync("Cut me");
        var anchor = await board.CardAsync("Anchor", stage: "done");
        var clipboard = board.Services.GetRequiredService<CardClipboardOperations>();
        var payload = await clipboard.BuildPayloadAsync(board.Root, [card.Id], "cut");

        var result = await clipboard.PasteAsync(board.Root, payload,
            new CardClipboardPasteTarget { Parent = CardParent.ForStage("done"), BeforeCardId = anchor.Id });

        Assert.True(result is { Ok: true, WasSameBoardMove: true, ConvertedCutToCopy: true });
        Assert.Equal([card.Id], result.MovedCardIds);
        var done = await board.Send(new ListCardsRequest(board.Root, "done"));
        Assert.Equal([card.Id, anchor.Id], done.Cards.Select(c => c.Id));
        Assert.Equal(2, (await board.StateAsync()).Cards.Count);
        Assert.Equal("copy", payload.CloneAsCopy().Mode);
    }
}
