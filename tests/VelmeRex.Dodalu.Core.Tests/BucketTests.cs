using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core.Tests;

public sealed class BucketTests
{
    [Fact]
    public async Task PutCardsInBucket_makes_a_bucket_in_the_first_cards_stage_holding_the_cards_in_order()
    {
        using var board = new TestBoard();
        var before = await board.CardAsync("Before", stage: "doing");
        var first = await board.CardAsync("First", stage: "doing");
        var second = await board.CardAsync("Second");

        // "First" is in "doing", so the bucket is made there even though "Second" came from
        // "to-do".
        var result = await board.Send(new PutCardsInBucketRequest(board.Root, [first.Id, second.Id], "Group"));

        Assert.True(result.Created);
        Assert.Equal(("bucket", "doing"), (result.Bucket.Kind, result.Bucket.StageId));
        Assert.Equal([first.Id, second.Id], result.ChildIds);
        var doing = await board.Send(new ListCardsRequest(board.Root, "doing"));
        // The bucketed cards drop out of the stage listing, leaving "Before" and the new bucket.
        Assert.Equal([before.Id, result.Bucket.Id], doing.Cards.Select(card => card.Id));
        // A bucket cannot be put inside another bucket.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            board.Send(new PutCardsInBucketRequest(board.Root, [result.Bucket.Id], "Nested")));
    }

    [Theory]
    [InlineData(BucketChildDisposition.MoveToStage)]
    [InlineData(BucketChildDisposition.Archive)]
    [InlineData(BucketChildDisposition.Delete)]
    public async Task DeleteBucket_removes_the_bucket_and_handles_its_cards_as_asked(BucketChildDisposition disposition)
    {
        using var board = new TestBoard();
        var bucket = await board.CardAsync("Bucket", kind: "bucket");
        var child = await board.CardAsync("Child", parent: CardParent.ForBucket(bucket.Id));

        // The target stage "done" is used only by MoveToStage. The other dispositions ignore it.
        var result = await board.Send(new DeleteBucketRequest(board.Root, bucket.Id, disposition, "done"));

        Assert.Equal((true, bucket.Id), (result.Deleted, result.BucketId));
        var cards = (await board.StateAsync()).Cards;
        Assert.DoesNotContain(cards, card => card.Id == bucket.Id);
        var left = cards.SingleOrDefault(card => card.Id == child.Id);
        switch (disposition)
        {
            case BucketChildDisposition.MoveToStage:
                Assert.Equal(("done", false), (left!.StageId, left.IsArchived));
                break;
            case BucketChildDisposition.Archive:
                // Archiving leaves the child in the bucket's stage.
                Assert.Equal(("to-do", true), (left!.StageId, left.IsArchived));
                break;
            default:
                Assert.Null(left);
                break;
        }
    }
}
