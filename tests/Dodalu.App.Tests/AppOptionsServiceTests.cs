/*
 * Checks that AppOptionsService keeps the known-board list in settings.json as boards are
 * enrolled, reordered and removed. After each step, a fresh service instance reads the file again,
 * so only persisted state is asserted.
 */
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.App.Services.Shell;

namespace VelmeRex.Dodalu.App.Tests;

public sealed class AppOptionsServiceTests
{
    [Fact]
    public async Task Known_boards_are_enrolled_reordered_and_removed_and_each_step_survives_a_reload()
    {
        var folder = TestEnvironment.NewFolder("options");
        var settingsPath = Path.Combine(folder, "settings", "settings.json");
        var (a, b, c) = (Board(folder, "a"), Board(folder, "b"), Board(folder, "c"));
        // Builds a new service over the same settings path, so the assertions see only what was
        // written to disk.
        async Task<AppSettings> ReloadedAsync()
        {
            var reloaded = new AppOptionsService(new RecentFolderService(settingsPath), new NullRecentProjectsShellList());
            await reloaded.EnsureLoadedAsync();
            return reloaded.Current;
        }

        var options = new AppOptionsService(new RecentFolderService(settingsPath), new NullRecentProjectsShellList());
        // Enrolling a again at the end neither duplicates it nor moves it. The list stays a, b, c.
        foreach (var board in new[] { a, b, c, a })
            await options.EnrollKnownBoardAsync(board);
        Assert.Equal([a, b, c], (await ReloadedAsync()).KnownBoards);
        Assert.True((await ReloadedAsync()).BoardLastAccessUtc.ContainsKey(b));

        // Listed known boards come first in the given order, and the unknown path is ignored. b,
        // which was left out, is appended, giving c, a, b.
        await options.ReorderKnownBoardsAsync([c, Path.Combine(folder, "unknown"), a]);
        Assert.Equal([c, a, b], (await ReloadedAsync()).KnownBoards);

        // a still exists on disk, so the missing-board removal keeps it. b is deleted from disk
        // first, so it goes. c is removed outright, together with its last-access entry.
        await options.RemoveMissingKnownBoardAsync(a);
        Directory.Delete(b);
        await options.RemoveMissingKnownBoardAsync(b);
        await options.RemoveKnownBoardAsync(c);
        var settings = await ReloadedAsync();
        Assert.Equal([a], settings.KnownBoards);
        Assert.False(settings.BoardLastAccessUtc.ContainsKey(c));
    }

    private static string Board(string folder, string name) => Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
}
