using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core.Tests;

public sealed class BoardTemplateTests
{
    [Fact]
    public async Task A_board_saved_as_a_template_seeds_a_new_board_with_its_stages_look_and_starter_cards()
    {
        using var board = new TestBoard();
        await board.Send(new ReplaceStagesRequest(board.Root,
            [new StageDefinition { Id = "ideas", Title = "Ideas", BackgroundColor = "#123456" }, new StageDefinition { Id = "shipped", Title = "Shipped" }]));
        var bucket = await board.CardAsync("Starter bucket", stage: "shipped", kind: "bucket");
        await board.CardAsync("Starter", parent: CardParent.ForBucket(bucket.Id));
        await board.CardAsync("Gone", stage: "ideas");
        // "00003" is the third card created, "Gone". Archived cards are not saved as starter
        // cards.
        await board.Send(new ArchiveCardsRequest(board.Root, ["00003"]));
        var state = await board.StateAsync();
        var look = DodaluBoardComposition.Split(state).Look;
        var store = new BoardTemplateStore(Path.Combine(TestBoard.TempRoot, "templates-" + Guid.NewGuid().ToString("N")));

        var saved = await store.SaveFromBoardAsync(state, look, new BoardTemplateSaveOptions
        {
            Name = "My Flow", IncludeStructure = true, IncludeLook = true, IncludeStarterCards = true
        });
        var listed = await store.ListAsync();
        var (content, templateLook, metadata) = await store.LoadAsync(saved.Id);
        // The display name is trimmed.
        var created = store.BuildBoardFromTemplates("  Fresh  ", content, templateLook);

        // The id comes from the name with its space turned into a hyphen.
        Assert.Equal(("My-Flow", true), (saved.Id, Directory.Exists(saved.DirectoryPath)));
        Assert.Contains(listed, template => template.Id == "My-Flow" && !template.IsBuiltIn);
        Assert.Equal((1, true), (metadata.SchemaVersion, metadata.HasStarterCards));
        Assert.Equal("Fresh", created.DisplayName);
        // A board made from a template gets its own project id, not the source board's.
        Assert.NotEqual(state.ProjectId, created.ProjectId);
        Assert.Equal(["ideas", "shipped"], created.Stages.Select(stage => stage.Id));
        Assert.Equal("#123456", created.Stages[0].BackgroundColor);
        // Starter cards are renumbered from 00001 in order, and the child's parent is remapped to
        // the bucket's new id.
        Assert.Equal([("00001", "bucket"), ("00002", "card")], created.Cards.Select(card => (card.Id, card.Kind)));
        Assert.Equal("00001", created.Cards[1].Parent!.Id);
        // With two starter cards, the next number is 3.
        Assert.Equal(3, created.NextCardNumber);
    }

    [Fact]
    public async Task A_built_in_pack_left_half_copied_is_copied_again_and_listed()
    {
        var pack = Directory.CreateDirectory(Path.Combine(TestBoard.TempRoot, "pack-" + Guid.NewGuid().ToString("N"), "builtin-scrum")).FullName;
        File.WriteAllText(Path.Combine(pack, BoardTemplateStore.MetadataFileName), """{ "id": "builtin-scrum", "name": "Scrum", "hasStructure": true }""");
        File.WriteAllText(Path.Combine(pack, BoardTemplateStore.ContentFileName), "{}");
        var store = new BoardTemplateStore(Path.Combine(TestBoard.TempRoot, "templates-" + Guid.NewGuid().ToString("N")));
        // An earlier copy stopped after the content file, before template.json.
        var leftover = Directory.CreateDirectory(Path.Combine(store.TemplatesRoot, "builtin-scrum")).FullName;
        File.WriteAllText(Path.Combine(leftover, BoardTemplateStore.ContentFileName), "{}");

        // This is given the folder that holds the packs, not the pack itself. The folder name
        // "builtin-scrum" matches the pack's id.
        store.EnsureBuiltInTemplates(Path.GetDirectoryName(pack));

        Assert.Contains(await store.ListAsync(), template => template is { Id: "builtin-scrum", Name: "Scrum", IsBuiltIn: true });
    }
}
