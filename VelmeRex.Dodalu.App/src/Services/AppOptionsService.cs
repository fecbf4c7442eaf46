using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services.Shell;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// The app settings held in memory. RecentFolderService reads and writes settings.json; every
/// setter here loads first and saves at once. Known-board changes are also published to the
/// shell's recent list.
/// </summary>
public sealed class AppOptionsService
{
    private readonly RecentFolderService _store;
    private readonly IRecentProjectsShellList _shellList;
    private Task? _loading;

    public AppOptionsService(RecentFolderService store, IRecentProjectsShellList shellList)
    {
        _store = store;
        _shellList = shellList;
    }

    /// <summary>Defaults until the first load finishes.</summary>
    public AppSettings Current { get; private set; } = new();

    /// <summary>Reads settings.json again, replacing <see cref="Current"/>.</summary>
    public Task LoadAsync() => _loading = LoadCoreAsync();

    /// <summary>Loads once; later calls wait on that same load.</summary>
    public Task EnsureLoadedAsync() => _loading ?? LoadAsync();

    public async Task SaveAsync(AppSettings settings)
    {
        Current = settings;
        await _store.SaveAsync(settings);
    }

    /// <summary>
    /// Adds the board at the end of the list when it is not there yet, and stamps its last access.
    /// </summary>
    public async Task EnrollKnownBoardAsync(string projectRoot)
    {
        await EnsureLoadedAsync();
        var root = Path.GetFullPath(projectRoot);
        if (!Current.KnownBoards.Any(board => SameRoot(board, root)))
            Current.KnownBoards.Add(root);
        Current.BoardLastAccessUtc[root] = DateTimeOffset.UtcNow;
        await SaveKnownBoardsAsync();
    }

    public async Task RemoveKnownBoardAsync(string projectRoot)
    {
        await EnsureLoadedAsync();
        var root = Path.GetFullPath(projectRoot);
        Current.KnownBoards.RemoveAll(board => SameRoot(board, root));
        Current.BoardLastAccessUtc.Remove(root);
        await SaveKnownBoardsAsync();
    }

    /// <summary>Removes the board only when its folder no longer exists.</summary>
    public async Task RemoveMissingKnownBoardAsync(string projectRoot)
    {
        if (!Directory.Exists(projectRoot))
            await RemoveKnownBoardAsync(projectRoot);
    }

    /// <summary>
    /// Known boards named in <paramref name="order"/> come first in that order; any others keep
    /// their relative order after them. Names that are not known boards are ignored.
    /// </summary>
    public async Task ReorderKnownBoardsAsync(IReadOnlyList<string> order)
    {
        await EnsureLoadedAsync();
        var remaining = Current.KnownBoards.ToList();
        var next = new List<string>();
        foreach (var root in order)
        {
            var index = remaining.FindIndex(board => SameRoot(board, root));
            if (index < 0)
                continue;
            next.Add(remaining[index]);
            remaining.RemoveAt(index);
        }

        next.AddRange(remaining);
        Current.KnownBoards = next;
        await SaveKnownBoardsAsync();
    }

    /// <summary>
    /// The new path takes the old one's place in the list and its last-access time; an entry the
    /// new path already had later in the list is dropped.
    /// </summary>
    public async Task ReplaceKnownBoardPathAsync(string oldProjectRoot, string newProjectRoot)
    {
        await EnsureLoadedAsync();
        var oldRoot = Path.GetFullPath(oldProjectRoot);
        var newRoot = Path.GetFullPath(newProjectRoot);
        Current.KnownBoards = Current.KnownBoards
            .Select(board => SameRoot(board, oldRoot) ? newRoot : board)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (Current.BoardLastAccessUtc.Remove(oldRoot, out var lastAccess))
            Current.BoardLastAccessUtc[newRoot] = lastAccess;
        await SaveKnownBoardsAsync();
    }

    public async Task SetBoardSortPrefsAsync(bool autoSort, BoardSortBy sortBy, bool descending)
    {
        await EnsureLoadedAsync();
        Current.BoardAutoSort = autoSort;
        Current.BoardSortBy = BoardSortModes.ToStorage(sortBy);
        Current.BoardSortDescending = descending;
        await SaveAsync(Current);
    }

    public async Task SetThemeModeAsync(string themeMode)
    {
        await EnsureLoadedAsync();
        Current.ThemeMode = ProjectThemeModes.Normalize(themeMode);
        await SaveAsync(Current);
    }

    public async Task SetUiZoomAsync(double zoom)
    {
        await EnsureLoadedAsync();
        Current.UiZoom = UiZoomLevels.Normalize(zoom);
        await SaveAsync(Current);
    }

    public async Task SaveHelpPaneAsync(HelpPaneLayout layout)
    {
        await EnsureLoadedAsync();
        Current.HelpPane = layout;
        await SaveAsync(Current);
    }

    /// <summary>The saved default, or the OS default when none is saved.</summary>
    public async Task<string> GetDefaultProjectPathAsync()
    {
        await EnsureLoadedAsync();
        return string.IsNullOrWhiteSpace(Current.DefaultProjectPath)
            ? ResolveOsDefaultProjectPath()
            : Current.DefaultProjectPath;
    }

    public async Task SetDefaultProjectPathAsync(string path)
    {
        await EnsureLoadedAsync();
        Current.DefaultProjectPath = Path.GetFullPath(path);
        await SaveAsync(Current);
    }

    /// <summary>The user's Documents folder, or the home folder where there is none.</summary>
    public static string ResolveOsDefaultProjectPath()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return string.IsNullOrWhiteSpace(documents)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : documents;
    }

    private async Task LoadCoreAsync() => Current = await _store.LoadAsync();

    private async Task SaveKnownBoardsAsync()
    {
        await SaveAsync(Current);
        _shellList.Publish(Current.KnownBoards);
    }

    /// <summary>Known-board paths compare case-insensitively, like BoardLastAccessUtc keys.</summary>
    private static bool SameRoot(string board, string root) =>
        string.Equals(board, root, StringComparison.OrdinalIgnoreCase);
}
