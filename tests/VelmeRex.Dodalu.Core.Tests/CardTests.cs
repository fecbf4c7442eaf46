using Microsoft.Extensions.DependencyInjection;
using System.Text.Json.Nodes;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core.Tests;

public sealed class CardTests
{
    [Fact]
    public async Task CreateCard_numbers_cards_places_them_last_and_tags_them_by_id_or_title()
    {
        using var board = new TestBoard();
        await board.Send(new ReplaceTagsRequest(board.Root, [new TagDefinition { Title = "Bug" }, new TagDefinition { Title = "UI Work" }]));

        var first = await board.CardAsync("First");
        // The title is trimmed. Tags match by id or by title regardless of case, so "ui work"
        // finds "ui-work", and the unknown "nope" is dropped.
        var second = await board.CardAsync("  Second  ", stage: "doing", tags: ["bug", "ui work", "nope"]);

        // Ids are five-digit and zero-padded, and the first card in a stage gets index 10.
        Assert.Equal(("00001", 10), (first.Id, first.Index));
        Assert.Equal(("00002", "Second", "doing"), (second.Id, second.Title, second.StageId));
        Assert.Equal(["bug", "ui-work"], second.Tags);
        var stored = JsonNode.Parse(board.Read("dodalu.json"))!;
        // After two cards the next number is 3. Numbers are never reused from a count of cards.
        Assert.Equal(3, stored["nextCardNumber"]!.GetValue<int>());
        // A card in a stage stores the stage id as its parent id.
        Assert.Equal("doing", stored["cards"]![1]!["parent"]!["id"]!.GetValue<string>());
        await Assert.ThrowsAsync<InvalidOperationException>(() => board.CardAsync("Nowhere", stage: "missing"));
    }

    [Fact]
    public async Task UpdateCard_changes_only_the_fields_given_and_adjusts_tags()
    {
        using var board = new TestBoard();
        await board.Send(new ReplaceTagsRequest(board.Root, [new TagDefinition { Title = "a" }, new TagDefinition { Title = "b" }]));
        var card = await board.CardAsync("Old", tags: ["a"]);
        // The summary is set first so the later update can show that fields left unset are kept.
        await board.Send(new UpdateCardRequest(board.Root, new BoardCardInput { Id = card.Id, Summary = "Sum" }));

        var result = await board.Send(new UpdateCardRequest(board.Root, new BoardCardInput
        {
            Id = card.Id, Title = "New", AddTags = ["b"], RemoveTags = ["a"]
        }));

        Assert.Equal(("New", "Sum"), (result.Card.Title, result.Card.Summary));
        Assert.Equal(["b"], (await board.FindAsync(card.Id)).Tags);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            board.Send(new UpdateCardRequest(board.Root, new BoardCardInput { Id = "99999", Title = "x" })));
    }

    [Fact]
    public async Task MoveCardStage_moves_and_unarchives_unless_the_card_left_the_required_stage()
    {
        using var board = new TestBoard();
        var card = await board.CardAsync("Card");
        await board.Send(new ArchiveCardsRequest(board.Root, [card.Id]));

        // The card is in "to-do", not the required "doing", so nothing moves and it stays
        // archived.
        var refused = await board.Send(new MoveCardStageRequest(board.Root, card.Id, "done", RequiredCurrentStage: "doing"));
        // Moving an archived card unarchives it and clears its archive time.
        var moved = await board.Send(new MoveCardStageRequest(board.Root, card.Id, "done"));

        Assert.False(refused.Moved);
        Assert.True(moved.Moved);
        var stored = await board.FindAsync(card.Id);
        Assert.Equal(("done", false, null), (stored.StageId, stored.IsArchived, stored.ArchivedAtUtc));
    }

    [Fact]
    public async Task MoveCardsToStage_and_ToParent_insert_in_order_before_a_card()
    {
        using var board = new TestBoard();
        var a = await board.CardAsync("A");
        var b = await board.CardAsync("B");
        var anchor = await board.CardAsync("Anchor", stage: "doing");
        var bucket = await board.CardAsync("Bucket", stage: "doing", kind: "bucket");

        // The cards keep the order given, b then a, and go just before the anchor.
        var toStage = await board.Send(new MoveCardsToStageRequest(board.Root, [b.Id, a.Id], "doing", anchor.Id));
        var doing = await board.Send(new ListCardsRequest(board.Root, "doing"));
        var toBucket = await board.Send(new MoveCardsToParentRequest(board.Root, [a.Id], CardParent.ForBucket(bucket.Id)));
        // A is already in the bucket, so the second move counts nothing.
        var again = await board.Send(new MoveCardsToParentRequest(board.Root, [a.Id], CardParent.ForBucket(bucket.Id)));

        Assert.Equal(2, toStage.MovedCount);
        Assert.Equal([b.Id, a.Id, anchor.Id, bucket.Id], doing.Cards.Select(card => card.Id));
        Assert.Equal([a.Id], toBucket.MovedCardIds);
        Assert.Equal(0, again.MovedCount);
        Assert.Equal(bucket.Id, (await board.FindAsync(a.Id)).Parent!.Id);
        // A bucket cannot be moved into itself.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            board.Send(new MoveCardsToParentRequest(board.Root, [bucket.Id], CardParent.ForBucket(bucket.Id))));
    }

    [Fact]
    public async Task ArchiveCards_takes_a_buckets_cards_along_and_skips_cards_already_archived()
    {
        using var board = new TestBoard();
        var bucket = await board.CardAsync("Bucket", kind: "bucket");
        var child = await board.CardAsync("Child", parent: CardParent.ForBucket(bucket.Id));

        // Archiving a bucket archives its cards too. The child is then already archived, so the
        // second call counts nothing.
        var first = await board.Send(new ArchiveCardsRequest(board.Root, [bucket.Id]));
        var second = await board.Send(new ArchiveCardsRequest(board.Root, [child.Id]));

        Assert.Equal([bucket.Id, child.Id], first.ArchivedCardIds);
        Assert.Equal(0, second.ArchivedCount);
        Assert.NotNull((await board.FindAsync(child.Id)).ArchivedAtUtc);
    }

    [Fact]
    public async Task DeleteCards_removes_the_cards_their_spec_files_and_their_work_log()
    {
        using var board = new TestBoard();
        var bucket = await board.CardAsync("Bucket", kind: "bucket");
        var child = await board.CardAsync("Child", parent: CardParent.ForBucket(bucket.Id));
        var kept = await board.CardAsync("Kept");
        // This creates the child's spec file so its removal can be checked.
        var document = await board.Services.GetRequiredService<CardBackingDocumentService>().EnsureAndReadAsync(board.Root, child.Id);
        // Estimates write work-log entries. The kept card's entry must survive the delete.
        await board.Send(new SetCardInitialEstimateRequest(board.Root, child.Id, 3));
        await board.Send(new SetCardInitialEstimateRequest(board.Root, kept.Id, 2));

        // Deleting the bucket deletes its child as well.
        var result = await board.Send(new DeleteCardsRequest(board.Root, [bucket.Id]));

        Assert.Equal([bucket.Id, child.Id], result.DeletedCardIds);
        Assert.Equal([kept.Id], (await board.StateAsync()).Cards.Select(card => card.Id));
        Assert.False(File.Exists(document.AbsolutePath));
        var work = board.Read("dodalu.work.json");
        Assert.DoesNotContain(child.Id, work);
        Assert.Contains(kept.Id, work);
    }

    [Fact]
    public async Task AdjustCardsTags_reports_only_cards_that_changed()
    {
        using var board = new TestBoard();
        await board.Send(new ReplaceTagsRequest(board.Root, [new TagDefinition { Title = "urgent" }]));
        var tagged = await board.CardAsync("Tagged", tags: ["urgent"]);
        var plain = await board.CardAsync("Plain");

        // "Tagged" already has the tag, so only "Plain" is reported as changed.
        var added = await board.Send(new AdjustCardsTagsRequest(board.Root, [tagged.Id, plain.Id], AddTagId: "urgent"));
        var removed = await board.Send(new AdjustCardsTagsRequest(board.Root, [plain.Id], RemoveTagId: "urgent"));

        Assert.Equal([plain.Id], added.UpdatedCardIds);
        Assert.Equal(1, removed.UpdatedCount);
        Assert.Empty((await board.FindAsync(plain.Id)).Tags);
    }
}
