using System.Text.Json.Nodes;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core.Tests;

public sealed class BoardReadTests
{
    [Fact]
    public async Task GetBoard_first_load_writes_the_content_file_with_the_default_stages()
    {
        using var board = new TestBoard();

        // The first read of a folder with no board creates dodalu.json there.
        var result = await board.Send(new GetBoardRequest(board.Root));

        Assert.Equal(Path.Combine(board.Root, "dodalu.json"), result.BoardPath);
        Assert.True(File.Exists(result.BoardPath));
        Assert.Equal(["to-do", "doing", "done"], result.Board.Stages.Select(stage => stage.Id));
        // This pins the schema version that is written. It must change whenever the stored format
        // does.
        Assert.Contains("\"schemaVersion\": 7", board.Read("dodalu.json"));
        // The look is private, so the project folder holds only the content.
        Assert.False(File.Exists(Path.Combine(board.Root, "dodalu.ui.json")));
    }

    [Fact]
    public async Task ListCards_filters_by_stage_or_bucket_and_leaves_out_archived_cards()
    {
        using var board = new TestBoard();
        var kept = await board.CardAsync("Kept");
        var archived = await board.CardAsync("Archived");
        var bucket = await board.CardAsync("Bucket", kind: "bucket");
        var child = await board.CardAsync("Child", parent: CardParent.ForBucket(bucket.Id));
        await board.CardAsync("Elsewhere", stage: "doing");
        await board.Send(new ArchiveCardsRequest(board.Root, [archived.Id]));

        // Without IncludeContained, a card inside a bucket is left out even though it belongs to
        // the bucket's stage.
        var inStage = await board.Send(new ListCardsRequest(board.Root, "to-do"));
        var withContained = await board.Send(new ListCardsRequest(board.Root, "to-do", IncludeContained: true));
        var inBucket = await board.Send(new ListCardsRequest(board.Root, Parent: CardParent.ForBucket(bucket.Id)));

        Assert.Equal([kept.Id, bucket.Id], inStage.Cards.Select(card => card.Id));
        // Only which cards appear is checked here, not their order, so the ids are sorted before
        // comparing.
        Assert.Equal([kept.Id, bucket.Id, child.Id], withContained.Cards.Select(card => card.Id).Order());
        Assert.Equal([child.Id], inBucket.Cards.Select(card => card.Id));
        // A stage and a bucket parent together are refused. The filter takes one or the other.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            board.Send(new ListCardsRequest(board.Root, "to-do", CardParent.ForBucket(bucket.Id))));
    }

    [Fact]
    public async Task ValidateBoard_reports_a_card_left_in_a_stage_the_board_does_not_have()
    {
        using var board = new TestBoard();
        await board.CardAsync("Fine");
        Assert.True((await board.Send(new ValidateBoardRequest(board.Root))).Ok);

        var path = Path.Combine(board.Root, "dodalu.json");
        var content = JsonNode.Parse(File.ReadAllText(path))!;
        // A card in a stage stores the stage id as its parent id, so this puts the first card in a
        // stage the board lacks.
        content["cards"]![0]!["parent"]!["id"] = "gone";
        File.WriteAllText(path, content.ToJsonString());

        var result = await board.Send(new ValidateBoardRequest(board.Root));

        Assert.False(result.Ok);
        Assert.Equal(1, result.FindingCount);
        Assert.Contains("unknown stage 'gone'", result.Findings[0]);
    }
}
