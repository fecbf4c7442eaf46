/*
 * Checks that BoardUndoService, fed by the store's BeforePersist hook, can undo and redo the
 * creation of a card. The hook records the old bytes only for saves that carry ContentJson. The
 * test writes each undone or redone state back itself with SaveStateAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.App.Tests;

public sealed class BoardUndoServiceTests
{
    [Fact]
    public async Task A_board_change_through_the_mediator_is_undone_and_redone()
    {
        var root = TestEnvironment.NewFolder("undo");
        await using var services = new ServiceCollection().AddDodaluCore().BuildServiceProvider();
        var store = services.GetRequiredService<DodaluBoardStore>();
        var mediator = services.GetRequiredService<IMediator>();
        var undo = new BoardUndoService();
        // Joined as MainWindow joins them: each save that changes dodalu.json records its old bytes.
        store.BeforePersist = snapshot => { if (snapshot.ContentJson is { } json) undo.RecordLocal(snapshot.ProjectRoot, json); };
        // Reading the board records nothing, so there is no undo step yet.
        await mediator.Send(new GetBoardRequest(root));
        Assert.False(undo.CanUndo(root));

        var card = (await mediator.Send(new CreateCardRequest(root, new BoardCardInput { Title = "Write tests" }))).Card;
        // Creating the card saves the board, which triggers BeforePersist and gives one undo step.
        Assert.True(undo.CanUndo(root));

        // TryUndo takes the current state and returns the earlier one. Saving it passes
        // BeforePersist again, yet CanUndo is false afterwards, so that save adds no new undo
        // step.
        Assert.True(undo.TryUndo(root, await store.LoadStateAsync(root), out var undone));
        await store.SaveStateAsync(root, undone);
        Assert.DoesNotContain((await store.LoadStateAsync(root)).Cards, c => c.Id == card.Id);
        Assert.Equal((false, true), (undo.CanUndo(root), undo.CanRedo(root)));

        // Redo brings the card back with its title, and the two flags swap back.
        Assert.True(undo.TryRedo(root, await store.LoadStateAsync(root), out var redone));
        await store.SaveStateAsync(root, redone);
        Assert.Equal("Write tests", Assert.Single((await store.LoadStateAsync(root)).Cards, c => c.Id == card.Id).Title);
        Assert.Equal((true, false), (undo.CanUndo(root), undo.CanRedo(root)));
    }
}
