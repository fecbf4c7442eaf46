/*
 * Stores board templates on disk as one folder per template under a root directory. Each folder
 * holds a metadata JSON file, plus optional structure and look JSON files and a copied wallpaper.
 * Saving splits a live board into content and look, clears per-board fields, and renumbers starter
 * cards. Loading reads back only the slices the metadata flags. Building composes a fresh board
 * with a new project id from those slices. Listing first seeds built-in templates from a shipped
 * or development pack folder, or writes a hard-coded classic kanban template when no pack folder
 * is found.
 */
using System.IO;
using System.Text.Json;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core;

/// <summary>
/// User-saved board templates, one folder per template id under the templates root.
/// </summary>
public sealed class BoardTemplateStore
{
    /// <summary>
    /// Whether this file exists decides whether a folder counts as a template: seeding skips
    /// folders that have it, and TryReadMetadataAsync returns null for folders without it, so
    /// listing ignores them.
    /// </summary>
    public const string MetadataFileName = "template.json";
    public const string ContentFileName = "dodalu.json";
    public const string LookFileName = "dodalu.ui.json";

    /// <summary>
    /// Indented options are used for everything written to or read from disk here; CloneLook
    /// deliberately uses the serializer defaults instead.
    /// </summary>
    private readonly JsonSerializerOptions _json = DodaluJsonOptions.Create(indented: true);
    private readonly string _templatesRoot;

    public BoardTemplateStore()
        : this(DodaluLocalState.TemplatesDirectory)
    {
    }

    public BoardTemplateStore(string templatesRoot)
    {
        // A null, empty or whitespace root falls back to the default templates directory.
        // GetFullPath resolves a relative root against the current working directory, so every
        // later Path.Combine yields an absolute path.
        _templatesRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(templatesRoot)
            ? DodaluLocalState.TemplatesDirectory
            : templatesRoot);
    }

    public string TemplatesRoot => _templatesRoot;

    /// <summary>Lists templates; bootstraps built-in packs on first access.</summary>
    public async Task<IReadOnlyList<BoardTemplateInfo>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Listing has side effects: it creates the root and may copy pack folders into it before
        // enumerating.
        EnsureBuiltInTemplates();
        if (!Directory.Exists(_templatesRoot))
            return [];

        var results = new List<BoardTemplateInfo>();
        foreach (var dir in Directory.EnumerateDirectories(_templatesRoot))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Unreadable or malformed metadata comes back as null. That folder, and any folder
            // whose metadata has a blank name, is skipped silently rather than failing the whole
            // list.
            var meta = await TryReadMetadataAsync(dir, cancellationToken);
            if (meta is null || string.IsNullOrWhiteSpace(meta.Name))
                continue;
            results.Add(ToInfo(meta, dir));
        }

        // Ordinal case-insensitive sort, so "alpha" comes before "Beta" even though 'B' < 'a' in
        // ordinal order.
        return results
            .OrderBy(static t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Saves structure and/or look as a named template.</summary>
    public async Task<BoardTemplateInfo> SaveFromBoardAsync(
        DodaluState state,
        DodaluLook look,
        BoardTemplateSaveOptions options,
        string? sourceWallpaperAbsolutePath = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(look);
        ArgumentNullException.ThrowIfNull(options);

        // A null name becomes "" and is rejected by the check below, as is a name that is only
        // spaces.
        var name = options.Name?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Template name is required.");
        if (!options.IncludeStructure && !options.IncludeLook)
            throw new InvalidOperationException("Select at least structure or look.");
        // Starter cards only exist inside the structure file, so asking for them without structure
        // is rejected instead of being ignored.
        if (options.IncludeStarterCards && !options.IncludeStructure)
            throw new InvalidOperationException("Starter cards require the structure slice.");

        // The folder is created before any file is written, and the metadata is written last. If a
        // save stops early, the folder has no template.json and listing skips it, but
        // MakeUniqueTemplateId still treats its name as taken.
        Directory.CreateDirectory(_templatesRoot);
        var id = MakeUniqueTemplateId(name);
        var dir = Path.Combine(_templatesRoot, id);
        Directory.CreateDirectory(dir);

        // The look slice from Split is discarded and replaced with a clone of the passed look. The
        // resets below then touch only the copy, never the caller's object, and the copy takes its
        // ProjectId from the split content.
        var (content, lookSlice) = DodaluBoardComposition.Split(state);
        lookSlice = CloneLook(look);
        lookSlice.ProjectId = content.ProjectId;

        string? wallpaperFileName = null;
        if (options.IncludeLook)
        {
            // CopyWallpaperAsync may rewrite Appearance.WallpaperFile to "wallpaper.<ext>" or
            // "bg_tile.png", so it has to run before the look is serialized.
            wallpaperFileName = await CopyWallpaperAsync(dir, lookSlice, sourceWallpaperAbsolutePath, cancellationToken);
            // The shared-look link and seed fields are cleared, so a stored look stands on its own
            // and is not tied to the board it came from.
            lookSlice.UseSharedLook = false;
            lookSlice.SeedHash = null;
            lookSlice.SeedUpdatedUtc = null;
            var lookJson = JsonSerializer.Serialize(lookSlice, _json);
            await File.WriteAllTextAsync(Path.Combine(dir, LookFileName), lookJson, cancellationToken);
        }

        if (options.IncludeStructure)
        {
            var structure = BuildStructureContent(content, options.IncludeStarterCards);
            var contentJson = JsonSerializer.Serialize(structure, _json);
            await File.WriteAllTextAsync(Path.Combine(dir, ContentFileName), contentJson, cancellationToken);
        }

        var now = DateTimeOffset.UtcNow;
        // SchemaVersion here versions the metadata file, separate from the content schema number
        // set in BuildStructureContent.
        var meta = new BoardTemplateMetadata
        {
            SchemaVersion = 1,
            Id = id,
            Name = name,
            CreatedUtc = now,
            UpdatedUtc = now,
            HasStructure = options.IncludeStructure,
            HasLook = options.IncludeLook,
            HasStarterCards = options.IncludeStructure && options.IncludeStarterCards,
            WallpaperFileName = wallpaperFileName,
        };
        // Writing metadata last means template.json only appears once the slice files have been
        // written.
        await File.WriteAllTextAsync(
            Path.Combine(dir, MetadataFileName),
            JsonSerializer.Serialize(meta, _json),
            cancellationToken);

        return ToInfo(meta, dir);
    }

    /// <summary>Loads structure/look slices from a template folder.</summary>
    public async Task<(DodaluContent? Content, DodaluLook? Look, BoardTemplateMetadata Metadata)> LoadAsync(
        string templateId,
        CancellationToken cancellationToken = default)
    {
        // ResolveTemplateDirectory throws if the folder is missing. A folder without readable
        // metadata gets the same not-found message.
        var dir = ResolveTemplateDirectory(templateId);
        var meta = await TryReadMetadataAsync(dir, cancellationToken)
            ?? throw new InvalidOperationException($"Template '{templateId}' was not found.");

        DodaluContent? content = null;
        DodaluLook? look = null;

        // Slice files are read only when the metadata flag is set. If a flag is true but its file
        // is missing, File.ReadAllTextAsync throws, and that exception is not converted.
        if (meta.HasStructure)
        {
            var contentJson = await File.ReadAllTextAsync(Path.Combine(dir, ContentFileName), cancellationToken);
            content = JsonSerializer.Deserialize<DodaluContent>(contentJson, _json)
                ?? throw new InvalidOperationException("Template content is invalid.");
        }

        if (meta.HasLook)
        {
            var lookJson = await File.ReadAllTextAsync(Path.Combine(dir, LookFileName), cancellationToken);
            look = JsonSerializer.Deserialize<DodaluLook>(lookJson, _json)
                ?? throw new InvalidOperationException("Template look is invalid.");
        }

        return (content, look, meta);
    }

    /// <summary>Composes a new board in memory from template slices; the caller saves it.</summary>
    public DodaluState BuildBoardFromTemplates(
        string displayName,
        DodaluContent? structureTemplate,
        DodaluLook? lookTemplate)
    {
        // The "N" format gives 32 hex digits with no hyphens; this id is applied to both content
        // and look.
        var projectId = Guid.NewGuid().ToString("N");
        // Without a structure template, the board starts from the default content for the new
        // project id.
        var content = structureTemplate is not null
            ? CloneContentForNewBoard(structureTemplate, projectId, displayName)
            : DodaluContent.CreateDefault(projectId);
        // These are set again after cloning so both paths end with the same name, timestamp and
        // project id.
        content.DisplayName = displayName.Trim();
        content.CreatedUtc = DateTimeOffset.UtcNow;
        content.ProjectId = projectId;

        // The look template is cloned so the loaded template object stays unchanged when its
        // fields are reset below.
        var look = lookTemplate is not null ? CloneLook(lookTemplate) : DodaluLook.CreateDefault(projectId);
        look.ProjectId = projectId;
        look.UseSharedLook = false;
        look.SeedHash = null;
        look.SeedUpdatedUtc = null;

        return DodaluBoardComposition.Compose(content, look);
    }

    /// <summary>
    /// Throws InvalidOperationException when the sanitized id has no folder under the root.
    /// </summary>
    public string GetTemplateDirectory(string templateId) => ResolveTemplateDirectory(templateId);

    public async Task DeleteAsync(string templateId, CancellationToken cancellationToken = default)
    {
        var dir = ResolveTemplateDirectory(templateId);
        var meta = await TryReadMetadataAsync(dir, cancellationToken)
            ?? throw new InvalidOperationException($"Template '{templateId}' was not found.");
        // Built-in status comes either from the IsBuiltIn flag or from the id prefix; see
        // IsBuiltInTemplate.
        if (IsBuiltInTemplate(meta))
            throw new InvalidOperationException($"Built-in template '{meta.Name}' cannot be deleted.");
        // The recursive delete also removes the copied wallpaper and any other files in the
        // folder.
        Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// Seeds any missing built-in template folders from <c>BuiltInTemplates/</c> (or dev <c>art/templates</c>).
    /// Folders that already hold template.json are never overwritten.
    /// </summary>
    public void EnsureBuiltInTemplates(string? packRoot = null)
    {
        Directory.CreateDirectory(_templatesRoot);
        // An explicit pack root wins; otherwise the shipped or development pack location is
        // searched.
        packRoot ??= ResolveDefaultBuiltInPackRoot();
        if (!string.IsNullOrWhiteSpace(packRoot) && Directory.Exists(packRoot))
        {
            foreach (var packDir in Directory.EnumerateDirectories(packRoot))
            {
                var templateId = Path.GetFileName(packDir);
                if (string.IsNullOrWhiteSpace(templateId))
                    continue;
                var dest = Path.Combine(_templatesRoot, templateId);
                var metaPath = Path.Combine(dest, MetadataFileName);
                // Only folders lacking template.json are copied. A folder left by an interrupted
                // copy has no metadata yet, so it is copied again and its files are overwritten.
                if (File.Exists(metaPath))
                    continue;
                CopyTemplateDirectory(packDir, dest);
            }
            // Once a pack folder exists, the legacy fallback never runs, even if the pack holds no
            // classic kanban folder.
            return;
        }

        EnsureLegacyClassicKanban();
    }

    /// <summary>Ensures at least <c>builtin-classic-kanban</c> exists (same as <see cref="EnsureBuiltInTemplates"/>).</summary>
    public void EnsureBuiltInDefault()
    {
        EnsureBuiltInTemplates();
    }

    /// <summary>Locates the template pack folder (<c>BuiltInTemplates/</c> next to the exe, or dev <c>art/templates</c>).</summary>
    private static string? ResolveDefaultBuiltInPackRoot()
    {
        // The shipped pack next to the executable is checked first, before walking up the tree.
        var shipped = Path.Combine(AppContext.BaseDirectory, "BuiltInTemplates");
        if (Directory.Exists(shipped))
            return shipped;

        var dir = AppContext.BaseDirectory;
        // Checks the base directory and up to seven of its ancestors for art/templates. At a
        // filesystem root GetParent returns null, dir becomes "", and the loop stops.
        for (var i = 0; i < 8 && !string.IsNullOrWhiteSpace(dir); i++)
        {
            var pack = Path.Combine(dir, "art", "templates");
            if (Directory.Exists(pack))
                return pack;
            dir = Directory.GetParent(dir)?.FullName ?? "";
        }

        return null;
    }

    /// <summary>Copies pack JSON + optional wallpaper; wallpaper path in <c>dodalu.ui.json</c> stays as shipped.</summary>
    private static void CopyTemplateDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        // Only top-level files are copied; subfolders inside a pack folder are not carried over.
        foreach (var file in Directory.EnumerateFiles(sourceDir))
        {
            var name = Path.GetFileName(file);
            // overwrite is true, so leftovers from an incomplete earlier copy or save are replaced.
            File.Copy(file, Path.Combine(destDir, name), overwrite: true);
        }
    }

    /// <summary>Classic kanban when no built-in pack folder is available (bare app without <c>art/</c>).</summary>
    private void EnsureLegacyClassicKanban()
    {
        // The "builtin-" prefix makes IsBuiltInTemplate treat this folder as built-in, on top of
        // the explicit IsBuiltIn flag set below.
        const string builtInId = "builtin-classic-kanban";
        var builtInDir = Path.Combine(_templatesRoot, builtInId);
        var metaPath = Path.Combine(builtInDir, MetadataFileName);
        if (File.Exists(metaPath))
            return;

        Directory.CreateDirectory(builtInDir);
        // "builtin" is a placeholder project id; BuildBoardFromTemplates replaces it with a fresh
        // one when this template is used.
        var content = DodaluContent.CreateDefault("builtin");
        content.DisplayName = "Classic kanban";
        File.WriteAllText(
            Path.Combine(builtInDir, ContentFileName),
            JsonSerializer.Serialize(content, _json));

        var look = DodaluLook.CreateDefault("builtin");
        look.Stages =
        [
            new StageLook { Id = "to-do", BackgroundColor = "#2b3340", Width = 1 },
            new StageLook { Id = "doing", BackgroundColor = "#314235", Width = 1 },
            new StageLook { Id = "done", BackgroundColor = "#3a3140", Width = 1 },
        ];
        File.WriteAllText(
            Path.Combine(builtInDir, LookFileName),
            JsonSerializer.Serialize(look, _json));

        var now = DateTimeOffset.UtcNow;
        // SchemaVersion is not set here, unlike in SaveFromBoardAsync, so it keeps the property's
        // default value.
        var meta = new BoardTemplateMetadata
        {
            Id = builtInId,
            Name = "Classic kanban",
            CreatedUtc = now,
            UpdatedUtc = now,
            HasStructure = true,
            HasLook = true,
            HasStarterCards = false,
            IsBuiltIn = true,
        };
        File.WriteAllText(metaPath, JsonSerializer.Serialize(meta, _json));
    }

    /// <summary>
    /// Any metadata whose Id starts with "builtin-", in any letter case, counts as built-in even
    /// when IsBuiltIn is false.
    /// </summary>
    private static bool IsBuiltInTemplate(BoardTemplateMetadata meta) =>
        meta.IsBuiltIn || meta.Id.StartsWith("builtin-", StringComparison.OrdinalIgnoreCase);

    private static BoardTemplateInfo ToInfo(BoardTemplateMetadata meta, string directory) =>
        new(
            meta.Id,
            meta.Name,
            meta.HasStructure,
            meta.HasLook,
            meta.HasStarterCards,
            directory,
            IsBuiltInTemplate(meta));

    /// <summary>
    /// A serialize-then-deserialize round trip gives a deep copy with default serializer options.
    /// If deserialization yields null, a default look for the same project id is used instead.
    /// </summary>
    private static DodaluLook CloneLook(DodaluLook look)
    {
        var json = JsonSerializer.Serialize(look);
        return JsonSerializer.Deserialize<DodaluLook>(json) ?? DodaluLook.CreateDefault(look.ProjectId);
    }

    private static DodaluContent BuildStructureContent(DodaluContent source, bool includeStarterCards)
    {
        // The stored structure is project-neutral: ProjectId is "template", CreatedUtc is default,
        // and the card counter restarts at 1; stage and tag lists are rebuilt as new objects.
        var content = new DodaluContent
        {
            Comment = source.Comment,
            SchemaVersion = 7,
            ProjectId = "template",
            DisplayName = source.DisplayName,
            CreatedUtc = default,
            SpecDocumentsDirectory = source.SpecDocumentsDirectory,
            UseCardArchive = source.UseCardArchive,
            UseEffort = source.UseEffort,
            AllowMcpEffortWrites = source.AllowMcpEffortWrites,
            EffortSuffix = source.EffortSuffix,
            NextCardNumber = 1,
            Stages = source.Stages.Select(static stage => new ContentStage
            {
                Id = stage.Id,
                Title = stage.Title,
                Index = stage.Index,
            }).ToList(),
            Tags = source.Tags.Select(static tag => new ContentTag
            {
                Id = tag.Id,
                Title = tag.Title,
            }).ToList(),
            Cards = [],
        };

        // Without starter cards, the template keeps stages and tags but has an empty card list.
        if (!includeStarterCards)
            return content;

        // Stable starter mapping by board Index (not by live card Id).
        var idRemap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The first pass maps every non-archived card before any parent is resolved, so a bucket
        // is found whatever its position. Example: cards at Index 0 "b", 1 "a", 1 "c" map to
        // 00001, 00002, 00003, and next ends at 4.
        var next = 1;
        foreach (var card in source.Cards
                     .Where(static c => !c.IsArchived)
                     .OrderBy(static c => c.Index)
                     .ThenBy(static c => c.Id))
        {
            idRemap[card.Id] = next.ToString("D5");
            next++;
        }

        var cards = new List<CardRecord>();
        foreach (var card in source.Cards
                     .Where(static c => !c.IsArchived)
                     .OrderBy(static c => c.Index)
                     .ThenBy(static c => c.Id))
        {
            var newId = idRemap[card.Id];
            CardParent? parent = null;
            // Cards with no parent are kept with a null parent. A card whose bucket is archived or
            // unknown, or whose parent type is neither stage nor bucket, is dropped, but its
            // number was already allocated, which leaves a gap.
            if (card.Parent is { } p)
            {
                if (string.Equals(p.Type, "stage", StringComparison.OrdinalIgnoreCase))
                    parent = CardParent.ForStage(p.Id);
                else if (string.Equals(p.Type, "bucket", StringComparison.OrdinalIgnoreCase)
                         && idRemap.TryGetValue(p.Id, out var mappedParentId))
                    parent = CardParent.ForBucket(mappedParentId);
                else
                    continue;
            }

            // Index is copied from the source, not renumbered. Buckets lose their summary, and
            // every card loses its backing doc and attachments.
            cards.Add(new CardRecord
            {
                Id = newId,
                Title = card.Title,
                Kind = card.Kind,
                Parent = parent,
                Index = card.Index,
                Summary = DodaluBoardRules.IsBucket(card) ? null : card.Summary,
                Tags = card.Tags?.ToList() ?? [],
                BackingDoc = null,
                Attachments = null,
            });
        }

        content.Cards = cards;
        // next is one more than the number of non-archived cards, counting any that were dropped
        // above.
        content.NextCardNumber = next;
        return content;
    }

    /// <summary>
    /// Unlike BuildStructureContent, this keeps archived cards and looks up any non-stage parent in
    /// the map whatever its Type.
    /// </summary>
    private static DodaluContent CloneContentForNewBoard(DodaluContent template, string projectId, string displayName)
    {
        var content = new DodaluContent
        {
            Comment = template.Comment,
            SchemaVersion = 7,
            ProjectId = projectId,
            DisplayName = displayName.Trim(),
            CreatedUtc = DateTimeOffset.UtcNow,
            SpecDocumentsDirectory = template.SpecDocumentsDirectory,
            UseCardArchive = template.UseCardArchive,
            UseEffort = template.UseEffort,
            AllowMcpEffortWrites = template.AllowMcpEffortWrites,
            EffortSuffix = template.EffortSuffix,
            Stages = template.Stages.Select(static s => new ContentStage
            {
                Id = s.Id,
                Title = s.Title,
                Index = s.Index,
            }).ToList(),
            Tags = template.Tags.Select(static t => new ContentTag
            {
                Id = t.Id,
                Title = t.Title,
            }).ToList(),
            Cards = [],
            NextCardNumber = 1,
        };

        // A structure with no cards keeps NextCardNumber at 1.
        if (template.Cards.Count == 0)
            return content;

        var idRemap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var next = 1;
        foreach (var card in template.Cards.OrderBy(static c => c.Index).ThenBy(static c => c.Id))
        {
            idRemap[card.Id] = next.ToString("D5");
            next++;
        }

        // Ordering by Index then Id matches the mapping pass, so new ids follow board order. Cards
        // whose parent id is not in the map are skipped.
        foreach (var card in template.Cards.OrderBy(static c => c.Index).ThenBy(static c => c.Id))
        {
            CardParent? parent = null;
            if (card.Parent is { } p)
            {
                if (string.Equals(p.Type, "stage", StringComparison.OrdinalIgnoreCase))
                    parent = CardParent.ForStage(p.Id);
                else if (idRemap.TryGetValue(p.Id, out var mapped))
                    parent = CardParent.ForBucket(mapped);
                else
                    continue;
            }

            content.Cards.Add(new CardRecord
            {
                Id = idRemap[card.Id],
                Title = card.Title,
                Kind = card.Kind,
                Parent = parent,
                Index = card.Index,
                Summary = card.Summary,
                Tags = card.Tags?.ToList() ?? [],
                BackingDoc = null,
                Attachments = null,
            });
        }

        content.NextCardNumber = next;
        return content;
    }

    private async Task<string?> CopyWallpaperAsync(
        string templateDir,
        DodaluLook look,
        string? sourceWallpaperAbsolutePath,
        CancellationToken cancellationToken)
    {
        // An empty wallpaper or the "bg_tile.png" tile needs no copy, and the method returns null
        // for both.
        var wallpaper = look.Appearance.WallpaperFile?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(wallpaper)
            || string.Equals(wallpaper, "bg_tile.png", StringComparison.OrdinalIgnoreCase))
            return null;

        // Source precedence: the explicit argument, then a rooted wallpaper path, then the file
        // name inside the shared wallpapers directory.
        string? sourcePath = null;
        if (!string.IsNullOrWhiteSpace(sourceWallpaperAbsolutePath)
            && File.Exists(sourceWallpaperAbsolutePath))
        {
            sourcePath = sourceWallpaperAbsolutePath;
        }
        else if (Path.IsPathRooted(wallpaper) && File.Exists(wallpaper))
        {
            sourcePath = wallpaper;
        }
        else
        {
            var shared = Path.Combine(DodaluLocalState.WallpapersDirectory, wallpaper);
            if (File.Exists(shared))
                sourcePath = shared;
        }

        // When no source file exists, the look is pointed at "bg_tile.png" so the saved template
        // never names a file it does not contain.
        if (sourcePath is null)
        {
            look.Appearance.WallpaperFile = "bg_tile.png";
            return null;
        }

        // Example: "Sky.JPG" is copied as "wallpaper.jpg", and a source with no extension becomes
        // "wallpaper.png".
        var ext = Path.GetExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(ext))
            ext = ".png";
        var fileName = "wallpaper" + ext.ToLowerInvariant();
        var destPath = Path.Combine(templateDir, fileName);

        // File.Create replaces any earlier wallpaper file of the same name in the template folder.
        await using (var input = File.OpenRead(sourcePath))
        await using (var output = File.Create(destPath))
            await input.CopyToAsync(output, cancellationToken);

        look.Appearance.WallpaperFile = fileName;
        return fileName;
    }

    private string MakeUniqueTemplateId(string name)
    {
        // Example: if the base id "sprint" already has a folder, the loop tries "sprint-2", then
        // "sprint-3", and returns the first name without a folder.
        var baseId = DodaluLocalState.SanitizeProjectId(name);
        if (string.IsNullOrWhiteSpace(baseId))
            baseId = "template";
        var candidate = baseId;
        var suffix = 2;
        while (Directory.Exists(Path.Combine(_templatesRoot, candidate)))
        {
            candidate = $"{baseId}-{suffix}";
            suffix++;
        }

        return candidate;
    }

    /// <summary>
    /// The sanitized id is what gets combined with the root, but the error message reports the id
    /// as passed in.
    /// </summary>
    private string ResolveTemplateDirectory(string templateId)
    {
        var safe = DodaluLocalState.SanitizeProjectId(templateId);
        var dir = Path.Combine(_templatesRoot, safe);
        if (!Directory.Exists(dir))
            throw new InvalidOperationException($"Template '{templateId}' was not found.");
        return dir;
    }

    /// <summary>
    /// A missing file returns null without reading. The bare catch also turns read errors, JSON
    /// errors and cancellation into null, and a JSON literal null deserializes to null as well.
    /// </summary>
    private async Task<BoardTemplateMetadata?> TryReadMetadataAsync(string directory, CancellationToken cancellationToken)
    {
        var path = Path.Combine(directory, MetadataFileName);
        if (!File.Exists(path))
            return null;
        try
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken);
            return JsonSerializer.Deserialize<BoardTemplateMetadata>(json, _json);
        }
        catch
        {
            return null;
        }
    }
}
