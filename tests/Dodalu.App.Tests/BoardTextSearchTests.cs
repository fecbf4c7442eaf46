/*
 * Checks BoardTextSearch's matching rules. A card matches on its own fields, and its linked
 * document counts only when includeDocs is true and the card's id is in a set of document matches.
 * That set is built the way a caller would build it: read each card's BackingDoc file and test it
 * with MatchesDocument. Cards and the document are made through the core mediator and
 * CardDocumentService over a temporary folder.
 */
using Microsoft.Extensions.DependencyInjection;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.App.Tests;

public sealed class BoardTextSearchTests
{
    [Fact]
    public async Task Finds_a_card_by_title_and_with_documents_included_by_its_spec_text()
    {
        var root = TestEnvironment.NewFolder("search");
        await using var services = new ServiceCollection().AddDodaluCore().BuildServiceProvider();
        var mediator = services.GetRequiredService<IMediator>();
        // The project service is assembled by hand from the core container, so the test needs no
        // App container.
        var projects = new DodaluProjectService(
            services.GetRequiredService<DodaluBoardStore>(),
            new ProjectShellSessionService(),
            services.GetRequiredService<DodaluLookSeedService>(),
            mediator);
        var specced = (await mediator.Send(new CreateCardRequest(root, new BoardCardInput { Title = "Login page", BackingDoc = "docs/dodalu/cards/login.md" }))).Card;
        var other = (await mediator.Send(new CreateCardRequest(root, new BoardCardInput { Title = "Logout", Summary = "Session end" }))).Card;
        var documents = new CardDocumentService(projects, mediator);
        // The specced card's document holds "OAuth", a word that appears in none of its fields.
        await documents.WriteMarkdownAsync(await documents.EnsureDocumentAsync(root, specced), "# Login\nUse OAuth device flow.\n");

        // "  session " matches the summary "Session end", so surrounding spaces are trimmed and
        // case is ignored.
        Assert.True(BoardTextSearch.CardMatches(other, "  session ", includeDocs: false, null));
        // "Login page" has no summary, so the same query fails on it.
        Assert.False(BoardTextSearch.CardMatches(specced, "session", includeDocs: false, null));

        var state = await projects.LoadStateAsync(root);
        // Only cards with a BackingDoc are read. "oauth" finds "OAuth", so document matching
        // ignores case too.
        var docMatches = state.Cards
            .Where(card => card.BackingDoc is { } doc && BoardTextSearch.MatchesDocument(File.ReadAllText(Path.Combine(root, doc)), "oauth"))
            .Select(card => card.Id)
            .ToHashSet();
        Assert.True(BoardTextSearch.CardMatches(specced, "oauth", includeDocs: true, docMatches));
        // With includeDocs false, the set is not consulted. The other card fails even with
        // includeDocs true, because its id is not in the set.
        Assert.False(BoardTextSearch.CardMatches(specced, "oauth", includeDocs: false, docMatches));
        Assert.False(BoardTextSearch.CardMatches(other, "oauth", includeDocs: true, docMatches));
    }
}
