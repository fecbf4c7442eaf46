using Microsoft.Extensions.DependencyInjection;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Tests;

/// <summary>
/// A board folder in a temp directory, with the core joined as the program joins it:
/// <see cref="DodaluCoreServiceCollectionExtensions.AddDodaluCore"/> on a fresh container.
/// Per-user state goes to one temp folder for the whole run.
/// </summary>
internal sealed class TestBoard : IDisposable
{
    public static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "dodalu-core-tests-" + Guid.NewGuid().ToString("N"));

    static TestBoard() => DodaluLocalState.SetRootOverride(Path.Combine(TempRoot, "local"));

    public TestBoard()
    {
        Root = Directory.CreateDirectory(Path.Combine(TempRoot, "board-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        Services = new ServiceCollection().AddDodaluCore().BuildServiceProvider();
    }

    public string Root { get; }
    public ServiceProvider Services { get; }
    public IMediator Mediator => Services.GetRequiredService<IMediator>();

    public Task<T> Send<T>(IRequest<T> request) => Mediator.Send(request);

    public async Task<DodaluState> StateAsync() => (await Send(new GetBoardRequest(Root))).Board;

    public async Task<CardRecord> CardAsync(string title, string? stage = null, CardParent? parent = null, string? kind = null, List<string>? tags = null) =>
        (await Send(new CreateCardRequest(Root, new BoardCardInput { Title = title, Stage = stage, Parent = parent, Kind = kind, Tags = tags }))).Card;

    public async Task<CardRecord> FindAsync(string id) => DodaluBoardRules.FindCard(await StateAsync(), id);

    public string Read(string relativePath) => File.ReadAllText(Path.Combine(Root, relativePath));

    public void Dispose()
    {
        Services.Dispose();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
