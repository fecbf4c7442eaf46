/*
 * Defines the per-project shell session, the UI state kept between runs, and reads and writes it
 * as a shell.json file. LoadAsync returns a fresh session instead of failing when the file is
 * missing or unreadable, and fills any null collections of a file it did read. SaveAsync cleans
 * the session in place before writing: ids are trimmed, blanks are dropped, duplicates are removed
 * ignoring case, and document paths get forward slashes. GetPath decides where the file lives, so
 * loading and saving must pass the same root and id to reach the same file.
 */
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.Core;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// One entry in the document history; an entry with a blank RelativePath is dropped on save.
/// </summary>
public sealed class ProjectShellDocumentRef
{
  public string? CardId { get; set; }

  public string RelativePath { get; set; } = "";

  public string? Anchor { get; set; }
}

public sealed class ProjectShellSession
{
  public int SchemaVersion { get; set; } = 1;

  public string ProjectId { get; set; } = "";

  public string? LastSelectedCardId { get; set; }

  public List<string> SelectedCardIds { get; set; } = [];

  public bool DocsPaneOpen { get; set; }

  public ProjectShellDocumentRef? CurrentDocument { get; set; }

  public List<ProjectShellDocumentRef> DocumentBackStack { get; set; } = [];

  public List<string> CollapsedStageIds { get; set; } = [];

  public bool? ArchivedColumnCollapsed { get; set; }

  public CardDocumentShellLayout CardDocument { get; set; } = new();

  public AgentClientSettings AgentClients { get; set; } = new();
}

/// <summary>
/// Left and right widths of 0 mean nothing is stored yet; ProjectPaneLayoutService then uses its
/// default width.
/// </summary>
public sealed class CardDocumentShellLayout
{
  public string Placement { get; set; } = "right";

  public double LeftWidth { get; set; }

  public double RightWidth { get; set; }

  public double? FloatingX { get; set; }

  public double? FloatingY { get; set; }

  public double FloatingWidth { get; set; } = 760;

  public double FloatingHeight { get; set; } = 820;
}

/// <summary>Session-level ephemeral UI state, one file per project.</summary>
public sealed class ProjectShellSessionService
{
  public const string FileName = "shell.json";
  private readonly string _boardsRoot;

  public ProjectShellSessionService()
    : this(DodaluLocalState.BoardsDirectory)
  {
  }

  public ProjectShellSessionService(string boardsRoot)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(boardsRoot);
    _boardsRoot = boardsRoot;
  }

  public async Task<ProjectShellSession> LoadAsync(string projectRoot, string? projectId = null)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);

    var path = GetPath(projectRoot, projectId);
    if (!File.Exists(path))
    {
      return new ProjectShellSession { ProjectId = projectId?.Trim() ?? "" };
    }

    try
    {
      var session = await JsonFile.ReadAsync<ProjectShellSession>(path) ?? new ProjectShellSession();
      // An id stored in the file wins over the one passed in; the passed id is only a fallback.
      session.ProjectId = string.IsNullOrWhiteSpace(session.ProjectId)
        ? projectId?.Trim() ?? ""
        : session.ProjectId.Trim();
      session.SelectedCardIds ??= [];
      session.DocumentBackStack ??= [];
      session.CollapsedStageIds ??= [];
      session.CardDocument ??= new CardDocumentShellLayout();
      session.AgentClients ??= new AgentClientSettings();
      session.AgentClients.EnabledClients ??= [];
      return session;
    }
    catch
    {
      // Any read or parse failure yields a fresh session; the bad file stays on disk until a save
      // writes the same path.
      return new ProjectShellSession { ProjectId = projectId?.Trim() ?? "" };
    }
  }

  public async Task SaveAsync(string projectRoot, ProjectShellSession session)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
    ArgumentNullException.ThrowIfNull(session);

    session.ProjectId = session.ProjectId?.Trim() ?? "";
    // E.g. [" a", "A", ""] becomes ["a"].
    session.SelectedCardIds = (session.SelectedCardIds ?? [])
      .Where(id => !string.IsNullOrWhiteSpace(id))
      .Select(id => id.Trim())
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .ToList();
    session.DocumentBackStack = (session.DocumentBackStack ?? [])
      .Where(entry => entry is not null && !string.IsNullOrWhiteSpace(entry.RelativePath))
      .Select(CloneDoc)
      .ToList();
    session.CollapsedStageIds = (session.CollapsedStageIds ?? [])
      .Where(id => !string.IsNullOrWhiteSpace(id))
      .Select(id => id.Trim())
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .ToList();
    session.CardDocument ??= new CardDocumentShellLayout();
    session.AgentClients ??= new AgentClientSettings();
    session.AgentClients.EnabledClients = (session.AgentClients.EnabledClients ?? [])
      .Where(name => !string.IsNullOrWhiteSpace(name))
      .Select(name => name.Trim())
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .ToList();

    // A current document with no path is cleared and the docs pane is closed, so a reload does not
    // open a pane with nothing in it.
    if (session.CurrentDocument is not null && string.IsNullOrWhiteSpace(session.CurrentDocument.RelativePath))
    {
      session.CurrentDocument = null;
      session.DocsPaneOpen = false;
    }
    else if (session.CurrentDocument is not null)
    {
      session.CurrentDocument = CloneDoc(session.CurrentDocument);
    }

    var path = GetPath(projectRoot, session.ProjectId);
    // Creates the per-project folder when the project lives outside the boards root and this is
    // its first save.
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    await JsonFile.WriteAsync(path, session);
  }

  public string GetPath(string projectRoot, string? projectId = null)
  {
    // A board that already lives under the boards root keeps its session beside
    // it; any other project gets its own folder under the boards root.
    if (DodaluLocalState.IsUnderDirectory(projectRoot, _boardsRoot))
    {
      return Path.Combine(projectRoot, FileName);
    }

    // Without an id the folder is named after the project's directory, e.g. D:\src\alpha gives
    // alpha, passed through SanitizeProjectId.
    var id = string.IsNullOrWhiteSpace(projectId)
      ? new DirectoryInfo(projectRoot).Name
      : projectId;
    return Path.Combine(
      _boardsRoot,
      DodaluLocalState.SanitizeProjectId(id),
      FileName);
  }

  /// <summary>
  /// Convenience overload that uses the default boards root and no id.
  /// </summary>
  public static string GetPath(string projectRoot) => new ProjectShellSessionService().GetPath(projectRoot, null);

  /// <summary>
  /// Returns a copy with its text trimmed, a blank card id or anchor turned into null, and
  /// backslashes in the path turned into slashes, e.g. docs\a.md becomes docs/a.md.
  /// </summary>
  private static ProjectShellDocumentRef CloneDoc(ProjectShellDocumentRef entry) =>
    new()
    {
      CardId = string.IsNullOrWhiteSpace(entry.CardId) ? null : entry.CardId.Trim(),
      RelativePath = entry.RelativePath.Trim().Replace('\\', '/'),
      Anchor = string.IsNullOrWhiteSpace(entry.Anchor) ? null : entry.Anchor.Trim()
    };
}
