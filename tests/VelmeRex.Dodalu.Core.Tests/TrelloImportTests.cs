/*
 * Writes a small Trello-style export to a temp JSON file, imports it, and checks how lists,
 * labels, cards and board preferences map into board content and look. The result must then pass
 * the board rules, and a file without the expected export shape must be rejected.
 */
using System.Text.Json.Nodes;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core.Tests;

public sealed class TrelloImportTests
{
    [Fact]
    public void An_export_becomes_stages_tags_and_open_cards()
    {
        var path = Path.Combine(TestBoard.TempRoot, Guid.NewGuid().ToString("N") + ".json");
        Directory.CreateDirectory(TestBoard.TempRoot);
        File.WriteAllText(path, new JsonObject
        {
            ["name"] = "Roadmap",
            ["prefs"] = new JsonObject { ["backgroundColor"] = "#0079BF", ["backgroundImage"] = "https://example.invalid/bg.jpg", ["backgroundTile"] = true },
            ["labels"] = new JsonArray(new JsonObject { ["id"] = "l1", ["name"] = "Bug", ["color"] = "red" }),
            ["lists"] = new JsonArray(
                new JsonObject { ["id"] = "L2", ["name"] = "Done", ["pos"] = 2 },
                new JsonObject { ["id"] = "L1", ["name"] = "To Do", ["pos"] = 1 },
                new JsonObject { ["id"] = "L3", ["name"] = "Old", ["pos"] = 3, ["closed"] = true }),
            ["cards"] = new JsonArray(
                new JsonObject { ["id"] = "c1", ["name"] = "Fix login", ["desc"] = "Soon", ["idList"] = "L1", ["pos"] = 5, ["idLabels"] = new JsonArray("l1") },
                new JsonObject { ["id"] = "c2", ["name"] = "Closed", ["idList"] = "L1", ["pos"] = 1, ["closed"] = true },
                new JsonObject { ["id"] = "c3", ["name"] = "In old list", ["idList"] = "L3", ["pos"] = 1 })
        }.ToJsonString());

        var result = TrelloBoardImporter.ImportFromFile(path);

        Assert.Equal("Roadmap", result.SourceBoardName);
        // Lists are ordered by pos and the closed one is dropped, giving To Do (1) then Done (2),
        // with names turned into ids such as to-do.
        Assert.Equal(["to-do", "done"], result.Content.Stages.Select(stage => stage.Id));
        // Only c1 survives: c2 is itself closed, and c3 sits in the closed list Old.
        var card = Assert.Single(result.Content.Cards);
        Assert.Equal(("Fix login", "Soon", "to-do", "bug"), (card.Title, card.Summary, card.StageId, Assert.Single(card.Tags)));
        // The label's named colour red is expected to come out as a hex value on the bug tag.
        Assert.Equal("#eb5a46", result.Look.Tags.Single(tag => tag.Id == "bug").Color);
        Assert.Equal(("#0079BF", "https://example.invalid/bg.jpg", true),
            (result.Look.Appearance.BackgroundColor, result.WallpaperUrl, result.WallpaperTile));
        var composed = DodaluBoardComposition.Compose(result.Content, result.Look);
        Assert.Empty(DodaluBoardRules.Validate(composed));
        // The file is overwritten inside the lambda, so only the second import, of JSON carrying
        // just a name, must throw.
        Assert.Throws<InvalidOperationException>(() =>
        {
            File.WriteAllText(path, "{\"name\":\"not trello\"}");
            TrelloBoardImporter.ImportFromFile(path);
        });
    }
}
