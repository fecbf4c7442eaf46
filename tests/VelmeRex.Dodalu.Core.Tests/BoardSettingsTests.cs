using System.Text.Json;
using System.Text.Json.Nodes;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core.Tests;

public sealed class BoardSettingsTests
{
    /// <summary>
    /// The look lives under the per-user local state, in a folder named from the sanitized project
    /// id, not in the project.
    /// </summary>
    private static string LookJson(TestBoard board, string projectId) =>
        File.ReadAllText(Path.Combine(DodaluLocalState.BoardsDirectory, DodaluLocalState.SanitizeProjectId(projectId), "dodalu.ui.json"));

    [Fact]
    public async Task ReplaceStages_refuses_to_drop_a_stage_with_cards_and_splits_content_from_look()
    {
        using var board = new TestBoard();
        await board.CardAsync("Busy", stage: "doing");

        // Leaving out "doing" would orphan the card there, so the whole replace is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => board.Send(new ReplaceStagesRequest(board.Root,
            [new StageDefinition { Id = "to-do", Title = "To Do" }, new StageDefinition { Id = "done", Title = "Done" }])));
        // Stages missing an id get one from the title: "In Review" becomes "in-review". Colours
        // and widths go to the look, not the content.
        var result = await board.Send(new ReplaceStagesRequest(board.Root,
        [
            new StageDefinition { Title = "Doing", Id = "doing", BackgroundColor = "#112233", Width = 2 },
            new StageDefinition { Title = "In Review" }
        ]));

        Assert.Equal(["doing", "in-review"], result.Stages.Select(stage => stage.Id));
        var content = board.Read("dodalu.json");
        Assert.Contains("in-review", content);
        Assert.DoesNotContain("#112233", content);
        Assert.Contains("#112233", LookJson(board, (await board.StateAsync()).ProjectId));
    }

    [Fact]
    public async Task ReplaceTags_suffixes_repeated_ids_and_strips_dropped_tags_from_cards()
    {
        using var board = new TestBoard();
        await board.Send(new ReplaceTagsRequest(board.Root, [new TagDefinition { Title = "old" }, new TagDefinition { Title = "keep" }]));
        var card = await board.CardAsync("Card", tags: ["old", "keep"]);

        // The second "keep" becomes "keep-2". "old" is no longer defined, so it is stripped from
        // the card that had it.
        var result = await board.Send(new ReplaceTagsRequest(board.Root,
            [new TagDefinition { Id = "keep", Title = "Keep" }, new TagDefinition { Id = "keep", Title = "Again", Color = "#abcdef" }]));

        Assert.Equal(["keep", "keep-2"], result.Tags.Select(tag => tag.Id));
        Assert.Equal(["keep"], (await board.FindAsync(card.Id)).Tags);
    }

    [Fact]
    public async Task UpdateBoardAppearance_rebuilds_the_appearance_in_the_private_look()
    {
        using var board = new TestBoard();
        var projectId = (await board.StateAsync()).ProjectId;

        // An invalid colour becomes empty, the mode is lowercased, and an opacity of 4 is clamped
        // to 1.
        var result = await board.Send(new UpdateBoardAppearanceRequest(board.Root, new BoardAppearance
        {
            BackgroundColor = "#101010", CardBackgroundColor = "not a colour", WallpaperMode = "ZOOM", ColumnOpacity = 4
        }));

        Assert.Equal(("#101010", "", "zoom", 1d), (result.Appearance.BackgroundColor, result.Appearance.CardBackgroundColor,
            result.Appearance.WallpaperMode, result.Appearance.ColumnOpacity));
        Assert.Contains("\"backgroundColor\": \"#101010\"", LookJson(board, projectId));
        Assert.False(File.Exists(Path.Combine(board.Root, "dodalu.ui.json")));
    }

    [Fact]
    public async Task UpdateBoardPreferences_keeps_the_spec_folder_inside_the_project_and_clamps_the_summary_length()
    {
        using var board = new TestBoard();

        // "../outside" would leave the project, so the default spec folder is kept. A length of 5
        // is raised to 20, and " h " is trimmed.
        var result = await board.Send(new UpdateBoardPreferencesRequest(board.Root, "../outside", 5, " h "));

        Assert.Equal(("docs/dodalu/cards", 20, "h"), (result.SpecDocumentsDirectory, result.SummaryDisplayLength, result.EffortSuffix));
        Assert.Contains("\"effortSuffix\": \"h\"", board.Read("dodalu.json"));
    }

    [Fact]
    public async Task UpdateBoardFeatures_defaults_unsent_flags_and_keeps_computed_flags_out_of_the_json()
    {
        using var board = new TestBoard();

        // Flags not sent take defaults: the card archive stays on and MCP effort writes stay off.
        var result = await board.Send(new UpdateBoardFeaturesRequest(board.Root, new BoardFeatures { UseEffort = true, UseNumbers = false }));
        var stored = (await board.StateAsync()).Features;

        Assert.Equal((true, false, true, false), (stored.UsesEffort, stored.UsesNumbers, stored.UsesCardArchive, stored.AllowsMcpEffortWrites));
        Assert.True(result.Features.ShowStageBucketCardCounts);
        Assert.Contains("\"useEffort\": true", board.Read("dodalu.json"));
        var json = JsonSerializer.Serialize(stored, DodaluJsonOptions.Create());
        // The computed Uses* properties are never serialized. Only the stored Use* flags are.
        Assert.DoesNotContain("usesEffort", json);
        // A false flag is still written explicitly, not left out.
        Assert.False(JsonNode.Parse(json)!["useNumbers"]!.GetValue<bool>());
    }

    [Fact]
    public async Task A_shared_look_left_with_merge_conflict_markers_stays_in_the_project()
    {
        using var board = new TestBoard();
        await board.StateAsync();
        // With conflict markers the file cannot be parsed, and it must be left byte for byte
        // rather than moved out of the project or rewritten.
        var conflicted = "<<<<<<< HEAD\n{ \"useSharedLook\": true, \"appearance\": { \"backgroundColor\": \"#101010\" } }\n=======\n{ \"useSharedLook\": true }\n>>>>>>> theirs\n";
        File.WriteAllText(Path.Combine(board.Root, "dodalu.ui.json"), conflicted);

        await board.StateAsync();

        Assert.Equal(conflicted, board.Read("dodalu.ui.json"));
    }
}
