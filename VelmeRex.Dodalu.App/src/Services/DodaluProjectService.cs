/*
 * Manages a board folder on disk, routing each read and write of board state, look and shell
 * session through the injected board store, look-seed service and shell-session service. The look,
 * theme, shared-look and shell-session methods first call LoadProjectAsync, which fills in a
 * missing project id, display name or creation time and saves them when changed, so those stores
 * are keyed by the persisted project id. Board creation picks a fresh folder under the local
 * boards directory or uses a caller's folder, imports any wallpaper, saves state and then writes
 * the theme mode. Moving a local board relocates its top-level entries to an outside project
 * folder, and card stage moves go through the mediator when one is injected.
 */
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services.Shell;
using System.IO;
using System.Threading;
using VelmeRex.MetalChain;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Commands;
using CoreModels = VelmeRex.Dodalu.Core.Models;
using DodaluBoardStore = VelmeRex.Dodalu.Core.DodaluBoardStore;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Opens and maintains a Dodalu project folder (<c>dodalu.json</c> and app-managed metadata).
/// </summary>
public sealed class DodaluProjectService
{
    /// <summary>
    /// Serves as the file name checked directly inside a root and as the label recorded in
    /// WorkspaceRepairResult; HasWorkspace and EnsureStateStoreAsync ask the board store for the
    /// content path instead.
    /// </summary>
    private const string ContentFileDisplayName = "dodalu.json";

    private readonly DodaluBoardStore _boards;
    private readonly ProjectShellSessionService _shellSessions;
    private readonly VelmeRex.Dodalu.Core.DodaluLookSeedService _lookSeeds;
    /// <summary>
    /// Optional; when null, MoveCardStageAsync builds and runs a MoveCardStageHandler itself
    /// instead of sending the request through a mediator.
    /// </summary>
    private readonly IMediator? _mediator;

    /// <summary>
    /// Builds its own default store and services and supplies no mediator, so card stage moves from
    /// this instance take the direct-handler path.
    /// </summary>
    public DodaluProjectService()
        : this(new DodaluBoardStore(), new ProjectShellSessionService(), new VelmeRex.Dodalu.Core.DodaluLookSeedService())
    {
    }

    /// <summary>
    /// The attribute makes ActivatorUtilities choose this constructor over the parameterless one;
    /// the mediator stays null when none is supplied.
    /// </summary>
    [Microsoft.Extensions.DependencyInjection.ActivatorUtilitiesConstructor]
    public DodaluProjectService(
        DodaluBoardStore boards,
        ProjectShellSessionService shellSessions,
        VelmeRex.Dodalu.Core.DodaluLookSeedService lookSeeds,
        IMediator? mediator = null)
    {
        _boards = boards;
        _shellSessions = shellSessions;
        _lookSeeds = lookSeeds;
        _mediator = mediator;
    }

    /// <summary>
    /// True only when the content file the board store resolves for this root exists; the file is
    /// neither loaded nor validated.
    /// </summary>
    public bool HasWorkspace(string projectRoot) =>
        File.Exists(_boards.GetContentPath(projectRoot));

    /// <summary>
    /// Initialization is a repair pass with its result discarded: it creates the content state when
    /// missing and otherwise passes the loaded state to SaveStateIfChangedAsync.
    /// </summary>
    public async Task InitializeAsync(string projectRoot)
    {
        await RepairWorkspaceAsync(projectRoot).ConfigureAwait(false);
    }

    /// <summary>Creates an app-managed board under the local boards directory.</summary>
    public async Task<string> CreateLocalBoardAsync(string displayName, string? themeMode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        var title = displayName.Trim();
        // Titles over 80 characters are cut to their first 80 after trimming; the cut title is
        // both the source of the folder id and the display name saved below.
        if (title.Length > 80)
        {
            title = title[..80];
        }

        var id = CreateProjectId(title);
        // A title that yields a blank id falls back to the id "board".
        if (string.IsNullOrWhiteSpace(id))
        {
            id = "board";
        }

        Directory.CreateDirectory(DodaluLocalState.BoardsDirectory);
        var root = Path.Combine(DodaluLocalState.BoardsDirectory, id);
        // Probes suffixes from 2 upward until a free folder name is found: if "board" and
        // "board-2" both exist, the board goes in "board-3".
        var n = 2;
        while (Directory.Exists(root))
        {
            root = Path.Combine(DodaluLocalState.BoardsDirectory, $"{id}-{n}");
            n++;
        }

        Directory.CreateDirectory(root);
        // InitializeAsync writes the content state first, so the load and save that follow work on
        // a persisted state and replace whatever display name the repair stored with the title.
        await InitializeAsync(root).ConfigureAwait(false);
        var project = await LoadProjectAsync(root).ConfigureAwait(false);
        project.DisplayName = title;
        await SaveProjectAsync(root, project).ConfigureAwait(false);
        // Theme mode is written last, into the look keyed by the project id, and is normalized
        // even when themeMode is null.
        await SetThemeModeAsync(root, themeMode).ConfigureAwait(false);
        return root;
    }

    /// <summary>Create a board from template stores (Structure + Look bundles), optional new project folder.</summary>
    public async Task<string> CreateBoardFromTemplatesAsync(
        string displayName,
        string? destinationRoot,
        CoreModels.DodaluContent structureTemplate,
        CoreModels.DodaluLook lookTemplate,
        string? lookTemplateDirectory = null,
        CoreModels.BoardTemplateCreateOverrides? overrides = null,
        string? fallbackThemeMode = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);

        var store = new BoardTemplateStore();
        var state = store.BuildBoardFromTemplates(displayName, structureTemplate, lookTemplate);
        // Overrides change the built state in place before any folder exists, so their values are
        // what gets saved.
        overrides?.ApplyTo(state);

        string root;
        // Without a destination the board goes in a new uniquely named folder under the local
        // boards directory, using the same id and suffix scheme as CreateLocalBoardAsync but
        // without the 80-character cut.
        if (string.IsNullOrWhiteSpace(destinationRoot))
        {
            var id = CreateProjectId(displayName.Trim());
            if (string.IsNullOrWhiteSpace(id))
            {
                id = "board";
            }

            Directory.CreateDirectory(DodaluLocalState.BoardsDirectory);
            root = Path.Combine(DodaluLocalState.BoardsDirectory, id);
            var n = 2;
            while (Directory.Exists(root))
            {
                root = Path.Combine(DodaluLocalState.BoardsDirectory, $"{id}-{n}");
                n++;
            }

            Directory.CreateDirectory(root);
        }
        else
        {
            // A caller folder may already exist and hold other files; only an existing dodalu.json
            // in it refuses the creation, and the folder is created before that check.
            root = Path.GetFullPath(destinationRoot);
            Directory.CreateDirectory(root);
            if (File.Exists(Path.Combine(root, ContentFileDisplayName)))
            {
                throw new InvalidOperationException(root + " already contains a Dodalu board (" + ContentFileDisplayName + ").");
            }
        }

        // A wallpaper is imported only when a template directory is given and the look names a
        // wallpaper other than the default bg_tile.png; the name is resolved relative to that
        // directory.
        if (!string.IsNullOrWhiteSpace(lookTemplateDirectory)
            && state.Appearance != null
            && !string.IsNullOrWhiteSpace(state.Appearance.WallpaperFile)
            && !string.Equals(state.Appearance.WallpaperFile, "bg_tile.png", StringComparison.OrdinalIgnoreCase))
        {
            var copied = Path.Combine(lookTemplateDirectory, state.Appearance.WallpaperFile);
            if (File.Exists(copied))
            {
                var importedFile = await _boards.LookStore.ImportWallpaperAsync(copied, cancellationToken).ConfigureAwait(false);
                // The look store returns the imported file's name, which replaces the
                // template-relative name in the appearance that is saved below.
                state.Appearance.WallpaperFile = importedFile;
            }
            else
            {
                // A wallpaper missing from the template directory falls back to the default tile
                // instead of failing the creation.
                state.Appearance.WallpaperFile = "bg_tile.png";
            }
        }

        // State is saved after the wallpaper step so the stored appearance holds the imported file
        // name.
        await _boards.SaveStateAsync(root, state, cancellationToken).ConfigureAwait(false);
        // The look template's own theme mode wins; the fallback is used only when the template's
        // is blank, and no theme is written when both are blank.
        var themeMode = lookTemplate != null && !string.IsNullOrWhiteSpace(lookTemplate.ThemeMode)
            ? lookTemplate.ThemeMode
            : fallbackThemeMode;
        if (!string.IsNullOrWhiteSpace(themeMode))
        {
            await SetThemeModeAsync(root, themeMode).ConfigureAwait(false);
        }

        return root;
    }

    public async Task<string> CreateBoardFromTrelloImportAsync(
        TrelloBoardImportResult import,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(import);
        // A null or blank source board name becomes "Imported board".
        var displayName = import.SourceBoardName?.Trim();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = "Imported board";
        }

        var look = import.Look;
        // Wallpaper trouble never fails the import: any exception from download or import is
        // caught below and resets the look to the default tiled wallpaper.
        if (!string.IsNullOrWhiteSpace(import.WallpaperUrl))
        {
            try
            {
                var temp = await DownloadWallpaperAsync(import.WallpaperUrl!, cancellationToken).ConfigureAwait(false);
                // The finally deletes the temp download even when the look store import throws;
                // the look keeps only the name the store returns.
                try
                {
                    var importedFile = await _boards.LookStore.ImportWallpaperAsync(temp, cancellationToken).ConfigureAwait(false);
                    look.Appearance.WallpaperFile = importedFile;
                    // WallpaperTile selects tile mode; otherwise the image is fit.
                    look.Appearance.WallpaperMode = import.WallpaperTile ? "tile" : "fit";
                }
                finally
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
            }
            catch
            {
                look.Appearance.WallpaperFile = "bg_tile.png";
                look.Appearance.WallpaperMode = "tile";
            }
        }

        // No destination and no template directory are passed, so the board gets a new local
        // folder and the wallpaper-copy step there is skipped; the look's own theme mode doubles
        // as the fallback.
        return await CreateBoardFromTemplatesAsync(
                displayName,
                destinationRoot: null,
                import.Content,
                look,
                fallbackThemeMode: look.ThemeMode,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<string> DownloadWallpaperAsync(string url, CancellationToken cancellationToken)
    {
        // A client is created and disposed for each download.
        using var client = new HttpClient();
        using var response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // Non-success status codes throw here; the Trello import caller catches that and uses the
        // default wallpaper.
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // The extension comes from the URL path, so a query string is ignored: a path ending in
        // bg.png gives ".png" whatever follows the question mark. A missing extension or one
        // longer than 8 characters becomes ".jpg".
        var ext = Path.GetExtension(new Uri(url).AbsolutePath);
        if (string.IsNullOrWhiteSpace(ext) || ext.Length > 8)
        {
            ext = ".jpg";
        }

        // The GUID in N format makes each temp name unique; the caller owns deleting the file.
        var tempPath = Path.Combine(Path.GetTempPath(), "dodalu-trello-" + Guid.NewGuid().ToString("N") + ext);
        await File.WriteAllBytesAsync(tempPath, bytes, cancellationToken).ConfigureAwait(false);
        return tempPath;
    }

    /// <summary>
    /// Moves a Quick Board (currently under the local boards directory) into a chosen project folder, or merges into existing
    /// content only outside the protected app boards tree.
    /// </summary>
    /// <remarks>
    /// Cross-volume paths cannot use a single atomic rename, so entries fall back to copy-then-delete.
    /// Every entry is checked for a name conflict in the destination before any is moved.
    /// </remarks>
    public async Task MoveLocalBoardToFolderAsync(string sourceRoot, string destinationRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationRoot);
        var source = Path.GetFullPath(sourceRoot);
        var destination = Path.GetFullPath(destinationRoot);

        // Checks run in this order: the source must be an app-data board, and the destination must
        // differ from it, lie outside the local boards directory and not nest with the source in
        // either direction.
        if (!DodaluLocalState.IsAppDataBoard(source))
        {
            throw new InvalidOperationException("Only Quick Boards (on this computer) can be moved to a folder.");
        }

        // Both paths went through GetFullPath and are compared case-insensitively, so a relative
        // or differently cased form of the same folder is also rejected.
        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Choose a different folder than the current board.");
        }

        if (DodaluLocalState.IsUnderDirectory(destination, DodaluLocalState.BoardsDirectory))
        {
            throw new InvalidOperationException("Pick a project folder outside Dodalu’s local boards.");
        }

        if (DodaluLocalState.IsUnderDirectory(destination, source) || DodaluLocalState.IsUnderDirectory(source, destination))
        {
            throw new InvalidOperationException("The destination cannot be inside the current board folder.");
        }

        // Creating the folder first lets a path that does not exist yet be chosen as the
        // destination.
        Directory.CreateDirectory(destination);
        if (File.Exists(Path.Combine(destination, ContentFileDisplayName)))
        {
            throw new InvalidOperationException(destination + " already contains a Dodalu board (" + ContentFileDisplayName + "). Pick an empty folder or a project without a board.");
        }

        // These two files are left in the source folder instead of being moved.
        var excludedFromMove = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "dodalu.ui.json",
            "shell.json"
        };

        // The list is materialized so the conflict pass and the move pass work on the same set of
        // entries.
        var moves = Directory.EnumerateFileSystemEntries(source)
            .Where(entry => !excludedFromMove.Contains(Path.GetFileName(entry)))
            .Select(entry => (Entry: entry, Target: Path.Combine(destination, Path.GetFileName(entry))))
            .ToList();

        // A conflicting name refuses the move before any entry has been moved.
        foreach (var (entry, target) in moves)
        {
            if (File.Exists(target) || Directory.Exists(target))
            {
                throw new InvalidOperationException("Cannot move “" + Path.GetFileName(entry) + "”: it already exists in the destination folder.");
            }
        }

        // Each top-level entry is moved as a file or as a directory; nested content travels with
        // its directory.
        foreach (var (entry, target) in moves)
        {
            if (File.Exists(entry))
            {
                MoveFileAcrossVolumes(entry, target);
            }
            else
            {
                MoveDirectoryAcrossVolumes(entry, target);
            }
        }

        // Runs after every entry has moved, so a source without a dodalu.json still has its other
        // entries moved before this throws.
        if (!File.Exists(Path.Combine(destination, ContentFileDisplayName)))
        {
            throw new InvalidOperationException("The board’s " + ContentFileDisplayName + " could not be moved to the destination.");
        }
    }

    /// <summary>
    /// File.Move throws IOException when the rename fails, as across volumes; the copy then delete
    /// keeps overwrite off, so an existing target still throws.
    /// </summary>
    private static void MoveFileAcrossVolumes(string source, string destination)
    {
        try
        {
            File.Move(source, destination);
        }
        catch (IOException)
        {
            File.Copy(source, destination, overwrite: false);
            File.Delete(source);
        }
    }

    /// <summary>
    /// On IOException the whole tree is copied before the source is deleted, so a failed copy
    /// leaves the source in place.
    /// </summary>
    private static void MoveDirectoryAcrossVolumes(string source, string destination)
    {
        try
        {
            Directory.Move(source, destination);
        }
        catch (IOException)
        {
            CopyDirectoryRecursive(source, destination);
            Directory.Delete(source, recursive: true);
        }
    }

    /// <summary>
    /// Copies files before subfolders, recursing depth-first; overwrite is off, so any existing
    /// file at a target throws and stops the copy.
    /// </summary>
    private static void CopyDirectoryRecursive(string sourceDir, string destinationDir)
    {
        Directory.CreateDirectory(destinationDir);
        foreach (var file in Directory.EnumerateFiles(sourceDir))
        {
            File.Copy(file, Path.Combine(destinationDir, Path.GetFileName(file)), overwrite: false);
        }

        foreach (var dir in Directory.EnumerateDirectories(sourceDir))
        {
            CopyDirectoryRecursive(dir, Path.Combine(destinationDir, Path.GetFileName(dir)));
        }
    }

    /// <summary>
    /// The result carries the project root and records whether dodalu.json was created, updated or
    /// already current; no other file gets an outcome here.
    /// </summary>
    public async Task<WorkspaceRepairResult> RepairWorkspaceAsync(string projectRoot)
    {
        var result = new WorkspaceRepairResult
        {
            ProjectRoot = projectRoot
        };

        await EnsureStateStoreAsync(projectRoot, result).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Loads the project first so the session is looked up by the persisted project id, which
    /// LoadProjectAsync creates when missing.
    /// </summary>
    public async Task<ProjectShellSession> LoadShellSessionAsync(string projectRoot)
    {
        var project = await LoadProjectAsync(projectRoot).ConfigureAwait(false);
        return await _shellSessions.LoadAsync(projectRoot, project.ProjectId).ConfigureAwait(false);
    }

    public Task SaveShellSessionAsync(string projectRoot, ProjectShellSession session) =>
        _shellSessions.SaveAsync(projectRoot, session);

    /// <summary>
    /// Normalizes on read as well, so the value returned has the same form SetThemeModeAsync
    /// writes.
    /// </summary>
    public async Task<string> GetThemeModeAsync(string projectRoot)
    {
        var project = await LoadProjectAsync(projectRoot).ConfigureAwait(false);
        var look = await _boards.LookStore.LoadAsync(projectRoot, project.ProjectId).ConfigureAwait(false);
        return ProjectThemeModes.Normalize(look.ThemeMode);
    }

    public async Task SetThemeModeAsync(string projectRoot, string? themeMode)
    {
        var project = await LoadProjectAsync(projectRoot).ConfigureAwait(false);
        var look = await _boards.LookStore.LoadAsync(projectRoot, project.ProjectId).ConfigureAwait(false);
        look.ThemeMode = ProjectThemeModes.Normalize(themeMode);
        await _boards.LookStore.SaveAsync(projectRoot, look).ConfigureAwait(false);
    }

    public async Task<bool> GetUseSharedLookAsync(string projectRoot)
    {
        var project = await LoadProjectAsync(projectRoot).ConfigureAwait(false);
        var look = await _boards.LookStore.LoadAsync(projectRoot, project.ProjectId).ConfigureAwait(false);
        return look.UseSharedLook;
    }

    public async Task SetUseSharedLookAsync(string projectRoot, bool useSharedLook)
    {
        // Boards in the app data boards directory are left unchanged and the call returns
        // silently; otherwise true publishes the look through the seed service and false unshares
        // it.
        if (DodaluLocalState.IsAppDataBoard(projectRoot))
        {
            return;
        }

        var project = await LoadProjectAsync(projectRoot).ConfigureAwait(false);
        if (useSharedLook)
        {
            await _lookSeeds.PublishAsync(projectRoot, project.ProjectId).ConfigureAwait(false);
        }
        else
        {
            await _lookSeeds.UnshareAsync(projectRoot, project.ProjectId).ConfigureAwait(false);
        }
    }

    public async Task<bool> ShouldPromptForSharedLookUpdateAsync(string projectRoot)
    {
        var project = await LoadProjectAsync(projectRoot).ConfigureAwait(false);
        return await _lookSeeds.HasUpdateAsync(projectRoot, project.ProjectId).ConfigureAwait(false);
    }

    public async Task<bool> AdoptSharedLookAsync(string projectRoot)
    {
        var project = await LoadProjectAsync(projectRoot).ConfigureAwait(false);
        return await _lookSeeds.AdoptSeedAsync(projectRoot, project.ProjectId).ConfigureAwait(false);
    }

    /// <summary>
    /// Declining only clears UseSharedLook in this board's look and saves it; the seed service is
    /// not called.
    /// </summary>
    public async Task DeclineSharedLookAsync(string projectRoot)
    {
        var project = await LoadProjectAsync(projectRoot).ConfigureAwait(false);
        var look = await _boards.LookStore.LoadAsync(projectRoot, project.ProjectId).ConfigureAwait(false);
        look.UseSharedLook = false;
        await _boards.LookStore.SaveAsync(projectRoot, look).ConfigureAwait(false);
    }

    private async Task EnsureStateStoreAsync(string projectRoot, WorkspaceRepairResult? result)
    {
        // With no content file, the state from the store gets a display name (trimmed, or the
        // folder name when blank) and a resolved creation time, is saved, and is recorded as
        // created.
        if (!File.Exists(_boards.GetContentPath(projectRoot)))
        {
            var state = await _boards.LoadStateAsync(projectRoot).ConfigureAwait(false);
            state.DisplayName = string.IsNullOrWhiteSpace(state.DisplayName)
                ? new DirectoryInfo(projectRoot).Name
                : state.DisplayName.Trim();
            state.CreatedUtc = ResolveCreatedUtc(projectRoot, state.CreatedUtc);
            await _boards.SaveStateIfChangedAsync(projectRoot, state).ConfigureAwait(false);
            result?.MarkCreated(ContentFileDisplayName);
            return;
        }

        var existing = await LoadStateAsync(projectRoot).ConfigureAwait(false);
        // An existing state is loaded and passed back unchanged; the boolean from
        // SaveStateIfChangedAsync picks Updated or Existing in the result.
        var wroteState = await _boards.SaveStateIfChangedAsync(projectRoot, existing).ConfigureAwait(false);
        if (wroteState)
        {
            result?.MarkUpdated(ContentFileDisplayName);
        }
        else
        {
            result?.MarkExisting(ContentFileDisplayName);
        }
    }

    /// <summary>
    /// Fills three gaps in the stored state: a blank project id is derived from the root path, a
    /// blank display name becomes the folder name, and the creation time is reconciled by
    /// ResolveCreatedUtc; state is saved only if one of them changed.
    /// </summary>
    public async Task<DodaluProject> LoadProjectAsync(string projectRoot)
    {
        var state = await _boards.LoadStateAsync(projectRoot).ConfigureAwait(false);
        var dirty = false;

        if (string.IsNullOrWhiteSpace(state.ProjectId))
        {
            state.ProjectId = CreateProjectId(projectRoot);
            dirty = true;
        }

        if (string.IsNullOrWhiteSpace(state.DisplayName))
        {
            state.DisplayName = new DirectoryInfo(projectRoot).Name;
            dirty = true;
        }

        var createdUtc = ResolveCreatedUtc(projectRoot, state.CreatedUtc);
        if (state.CreatedUtc != createdUtc)
        {
            state.CreatedUtc = createdUtc;
            dirty = true;
        }

        if (dirty)
        {
            await _boards.SaveStateIfChangedAsync(projectRoot, state).ConfigureAwait(false);
        }

        // The session is keyed by the project id just settled; null agent-client settings or
        // enabled list are replaced with empty ones, so the returned project never carries null
        // there.
        var session = await _shellSessions.LoadAsync(projectRoot, state.ProjectId).ConfigureAwait(false);
        session.AgentClients ??= new AgentClientSettings();
        session.AgentClients.EnabledClients ??= [];

        return new DodaluProject
        {
            ProjectId = state.ProjectId,
            DisplayName = state.DisplayName,
            RootPath = projectRoot,
            CreatedUtc = state.CreatedUtc,
            AgentClients = session.AgentClients
        };
    }

    /// <summary>
    /// Writes display name, creation time and project id into state only where they differ, then
    /// stores the project's agent clients in the shell session.
    /// </summary>
    public async Task SaveProjectAsync(string projectRoot, DodaluProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var state = await _boards.LoadStateAsync(projectRoot).ConfigureAwait(false);
        // The caller's project object is updated in place with the resolved creation time.
        project.CreatedUtc = ResolveCreatedUtc(projectRoot, project.CreatedUtc);

        // A blank name falls back to the folder name, so this call never stores an empty display
        // name.
        var name = project.DisplayName?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            name = new DirectoryInfo(projectRoot).Name;
        }

        var changed = false;
        if (!string.Equals(state.DisplayName, name, StringComparison.Ordinal))
        {
            state.DisplayName = name;
            changed = true;
        }

        if (state.CreatedUtc != project.CreatedUtc)
        {
            state.CreatedUtc = project.CreatedUtc;
            changed = true;
        }

        // A blank project id on the incoming project never clears the stored one; a different
        // non-blank id replaces it, trimmed.
        if (!string.IsNullOrWhiteSpace(project.ProjectId) && !string.Equals(state.ProjectId, project.ProjectId, StringComparison.Ordinal))
        {
            state.ProjectId = project.ProjectId.Trim();
            changed = true;
        }

        if (changed)
        {
            await _boards.SaveStateAsync(projectRoot, state).ConfigureAwait(false);
        }

        // The id derived from the root path is used only for the session's ProjectId field, and
        // only when the state still has no id.
        var projectId = string.IsNullOrWhiteSpace(state.ProjectId)
            ? CreateProjectId(projectRoot)
            : state.ProjectId;
        var session = await _shellSessions.LoadAsync(projectRoot, state.ProjectId).ConfigureAwait(false);
        // Null agent clients on the project are saved as an empty settings object.
        session.AgentClients = project.AgentClients ?? new AgentClientSettings();
        session.AgentClients.EnabledClients ??= [];
        session.ProjectId = projectId;
        await _shellSessions.SaveAsync(projectRoot, session).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the earlier of the stored time and the folder's creation time, treating a default
    /// stored value as unknown. Example: a stored time five minutes after the folder was created
    /// yields the folder time, while a stored time before it is kept. With neither available the
    /// current time is returned, so repeated calls give new values.
    /// </summary>
    public static DateTimeOffset ResolveCreatedUtc(string projectRoot, DateTimeOffset stored)
    {
        DateTimeOffset? folderCreated = null;
        try
        {
            if (Directory.Exists(projectRoot))
            {
                // GetCreationTimeUtc returns a UTC DateTime, so the resulting offset is zero.
                folderCreated = new DateTimeOffset(Directory.GetCreationTimeUtc(projectRoot));
            }
        }
        catch
        {
            // Folder timestamps may be unavailable on some volumes or platforms.
        }

        if (stored == default && folderCreated == null)
        {
            return DateTimeOffset.UtcNow;
        }

        if (stored == default)
        {
            return folderCreated!.Value;
        }

        if (folderCreated == null)
        {
            return stored;
        }

        return stored <= folderCreated.Value ? stored : folderCreated.Value;
    }

    /// <summary>
    /// Returns the store's state as-is, without the id, name and time fixes LoadProjectAsync
    /// applies.
    /// </summary>
    public async Task<CoreModels.DodaluState> LoadStateAsync(string projectRoot) =>
        await _boards.LoadStateAsync(projectRoot).ConfigureAwait(false);

    /// <summary>
    /// Goes through LoadProjectAsync so the look is keyed by a settled project id, which may save
    /// state as a side effect.
    /// </summary>
    public async Task<CoreModels.DodaluLook> LoadLookAsync(string projectRoot)
    {
        var project = await LoadProjectAsync(projectRoot).ConfigureAwait(false);
        return await _boards.LookStore.LoadAsync(projectRoot, project.ProjectId).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves unconditionally, unlike the SaveStateIfChangedAsync calls used elsewhere in this
    /// class.
    /// </summary>
    public async Task SaveStateAsync(string projectRoot, CoreModels.DodaluState state) =>
        await _boards.SaveStateAsync(projectRoot, state).ConfigureAwait(false);

    public async Task<MoveCardStageResult> MoveCardStageAsync(
        string projectRoot,
        string cardId,
        string targetStage,
        MoveCardStagePlacement placement = MoveCardStagePlacement.Append,
        string? requiredCurrentStage = null,
        int? order = null)
    {
        var request = new MoveCardStageRequest(projectRoot, cardId, targetStage, order, placement, requiredCurrentStage);
        // Without a mediator the handler runs directly against this service's board store and gets
        // CancellationToken.None, so it cannot be cancelled.
        if (_mediator is not null)
        {
            return await _mediator.Send(request).ConfigureAwait(false);
        }

        var handler = new MoveCardStageHandler(_boards);
        return await handler.Handle(request, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// This one rule turns both board titles and root paths into ids in this class.
    /// </summary>
    private static string CreateProjectId(string projectRoot) =>
        CoreModels.DodaluBoardRules.CreateProjectId(projectRoot);
}
