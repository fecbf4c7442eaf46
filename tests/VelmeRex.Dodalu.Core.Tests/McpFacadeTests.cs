using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core.Tests;

public sealed class McpFacadeTests
{
    [Fact]
    public async Task Create_card_tool_writes_the_board_and_answers_in_camel_case()
    {
        using var board = new TestBoard();
        await board.StateAsync();
        var facade = board.Services.GetRequiredService<DodaluBoardMcpFacade>();

        var created = await facade.InvokeToolAsync("dodalu_create_card", new JsonObject
        {
            ["projectRoot"] = board.Root, ["title"] = "From agent", ["parent"] = new JsonObject { ["type"] = "stage", ["id"] = "doing" }
        });
        var listed = await facade.InvokeToolAsync("dodalu_list_cards", new JsonObject { ["projectRoot"] = board.Root, ["stage"] = "doing" });

        Assert.True(created["created"]!.GetValue<bool>());
        Assert.Equal("00001", created["card"]!["id"]!.GetValue<string>());
        Assert.Equal(1, listed["count"]!.GetValue<int>());
        Assert.Equal("From agent", listed["cards"]![0]!["title"]!.GetValue<string>());
    }

    [Fact]
    public async Task Create_card_tool_with_only_a_title_uses_the_first_stage_and_refuses_an_unknown_stage()
    {
        using var board = new TestBoard();
        await board.Send(new ReplaceStagesRequest(board.Root,
            [new StageDefinition { Id = "backlog", Title = "Backlog" }, new StageDefinition { Id = "doing", Title = "Doing" }]));
        var facade = board.Services.GetRequiredService<DodaluBoardMcpFacade>();

        var created = await facade.InvokeToolAsync("dodalu_create_card", new JsonObject { ["projectRoot"] = board.Root, ["title"] = "No stage given" });

        Assert.Equal("backlog", created["card"]!["parent"]!["id"]!.GetValue<string>());
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            facade.InvokeToolAsync("dodalu_create_card", new JsonObject { ["projectRoot"] = board.Root, ["title"] = "X", ["stage"] = "to-do" }));
    }

    [Fact]
    public async Task Unknown_tools_and_folders_without_a_board_are_refused()
    {
        using var board = new TestBoard();
        var facade = board.Services.GetRequiredService<DodaluBoardMcpFacade>();

        await Assert.ThrowsAsync<InvalidOperationException>(() => facade.InvokeToolAsync("dodalu_nope", new JsonObject()));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            facade.InvokeToolAsync("dodalu_get_board", new JsonObject { ["projectRoot"] = board.Root }));
        Assert.False(File.Exists(Path.Combine(board.Root, "dodalu.json")));
    }

    [Fact]
    public async Task Effort_writes_wait_for_the_board_to_allow_them()
    {
        using var board = new TestBoard();
        var card = await board.CardAsync("Card");
        var facade = board.Services.GetRequiredService<DodaluBoardMcpFacade>();
        var arguments = new JsonObject { ["projectRoot"] = board.Root, ["cardId"] = card.Id, ["initialEstimate"] = 2.5m };

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            facade.InvokeToolAsync("dodalu_set_card_initial_estimate", arguments.DeepClone().AsObject()));
        await board.Send(new UpdateBoardFeaturesRequest(board.Root, new BoardFeatures { AllowMcpEffortWrites = true }));
        var allowed = await facade.InvokeToolAsync("dodalu_set_card_initial_estimate", arguments);

        Assert.Contains("allowMcpEffortWrites", refused.Message);
        Assert.Equal(2.5m, allowed["snapshot"]!["remaining"]!.GetValue<decimal>());
    }
}
