using System.Globalization;
using System.Text.Json.Nodes;
using VelmeRex.Dodalu.Core.Commands;

namespace VelmeRex.Dodalu.Core.Tests;

public sealed class EffortTests
{
    [Fact]
    public async Task Estimate_then_log_edit_and_delete_work_in_the_work_file()
    {
        using var board = new TestBoard();
        var card = await board.CardAsync("Card");

        var estimate = await board.Send(new SetCardInitialEstimateRequest(board.Root, card.Id, 5));
        var added = await board.Send(new AddWorkEntryRequest(board.Root, card.Id, "2026-03-01", "9:05", 2, 3));
        await board.Send(new AddWorkEntryRequest(board.Root, card.Id, "2026-02-27", "", 1, 4));
        var updated = await board.Send(new UpdateWorkEntryRequest(board.Root, card.Id, added.Entry.Id, Remaining: 1.005m));

        Assert.Equal(5, estimate.Snapshot.Remaining);
        Assert.Equal("09:05", added.Entry.Time);
        Assert.Equal((3m, 1.01m, new DateOnly(2026, 3, 1)), (updated.Snapshot.SpentTotal, updated.Snapshot.Remaining, updated.Snapshot.LastWorkDate));
        var file = JsonNode.Parse(board.Read("dodalu.work.json"))!;
        Assert.Equal(2, file["cards"]![card.Id]!["entries"]!.AsArray().Count);
        await Assert.ThrowsAsync<InvalidOperationException>(() => board.Send(new SetCardInitialEstimateRequest(board.Root, card.Id, 8)));
        await Assert.ThrowsAsync<ArgumentException>(() => board.Send(new AddWorkEntryRequest(board.Root, card.Id, "01/03/2026", "", 1, 1)));

        var deleted = await board.Send(new DeleteWorkEntryRequest(board.Root, card.Id, added.Entry.Id));
        var read = await board.Send(new GetCardEffortRequest(board.Root, card.Id));

        Assert.Equal((1m, 4m), (deleted.Snapshot.SpentTotal, deleted.Snapshot.Remaining));
        Assert.Single(read.Entries);
        Assert.Equal(5, read.Snapshot.InitialEstimate);
    }

    [Fact]
    public async Task Buckets_carry_no_effort()
    {
        using var board = new TestBoard();
        var bucket = await board.CardAsync("Bucket", kind: "bucket");

        await Assert.ThrowsAsync<InvalidOperationException>(() => board.Send(new SetCardInitialEstimateRequest(board.Root, bucket.Id, 1)));
        Assert.False(File.Exists(Path.Combine(board.Root, "dodalu.work.json")));
    }

    [Fact]
    public void A_comma_is_a_decimal_separator_under_de_DE_and_refused_under_en_US()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.True(EffortFormat.TryParse("1,5", out var comma));
            Assert.True(EffortFormat.TryParse("1.5", out var dot));
            Assert.Equal((1.5m, 1.5m), (comma, dot));
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            Assert.False(EffortFormat.TryParse("1,5", out _));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
