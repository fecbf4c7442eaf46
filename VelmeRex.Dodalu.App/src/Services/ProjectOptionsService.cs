/*
 * Keeps an in-memory cache of project options keyed by full root path. It reads through the
 * project store when an entry is missing and writes through to the store on save. Every value
 * handed in or out is a deep copy, so callers can edit what they get without touching the cache.
 * Saving keeps the agent-client settings already stored and replaces whatever the caller put
 * there.
 */
using VelmeRex.Dodalu.App.Models;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>Cache-backed reader and normalized writer for per-project options.</summary>
public sealed class ProjectOptionsService(DodaluProjectService store)
{
  public async Task<DodaluProject> LoadAsync(string projectRoot)
  {
    // The cache key is the full path compared case-insensitively, so "alpha" and "ALPHA" resolved
    // from the same working directory share one entry. The store itself is still given the path as
    // passed.
    var key = NormalizeRoot(projectRoot);
    var project = await store.LoadProjectAsync(projectRoot);
    _projects[key] = new ProjectOptionsEntry(Clone(project));
    return Clone(project);
  }

  /// <summary>
  /// Skips the cache and always reads the store again.
  /// </summary>
  public async Task<DodaluProject> ReloadAsync(string projectRoot) => await LoadAsync(projectRoot);

  public async Task<DodaluProject> GetAsync(string projectRoot)
  {
    var key = NormalizeRoot(projectRoot);
    return _projects.TryGetValue(key, out var entry)
      ? Clone(entry.Project)
      : await LoadAsync(projectRoot);
  }

  public async Task SaveAsync(string projectRoot, DodaluProject project)
  {
    // Normalizes the caller's object in place as well, so the caller sees the filled-in root and
    // name after the call.
    Normalize(project, projectRoot);
    var normalized = Clone(project);
    Normalize(normalized, projectRoot);
    // Options saves only own project bookkeeping; the persisted agent-client
    // settings are carried over as stored.
    var persisted = await store.LoadProjectAsync(projectRoot);
    normalized.AgentClients = Clone(persisted.AgentClients ?? new AgentClientSettings());
    await store.SaveProjectAsync(projectRoot, normalized);
    _projects[NormalizeRoot(projectRoot)] = new ProjectOptionsEntry(Clone(normalized));
  }

  private static void Normalize(DodaluProject project, string projectRoot)
  {
    project.RootPath = string.IsNullOrWhiteSpace(project.RootPath)
      ? projectRoot
      : project.RootPath;
    // A blank name becomes the last folder of the root, e.g. C:\work\alpha gives alpha.
    project.DisplayName = string.IsNullOrWhiteSpace(project.DisplayName)
      ? new DirectoryInfo(projectRoot).Name
      : project.DisplayName;
  }

  private static string NormalizeRoot(string projectRoot) => Path.GetFullPath(projectRoot);

  private static DodaluProject Clone(DodaluProject project) => new()
  {
    SchemaVersion = project.SchemaVersion,
    ProjectId = project.ProjectId,
    DisplayName = project.DisplayName,
    RootPath = project.RootPath,
    CreatedUtc = project.CreatedUtc,
    AgentClients = Clone(project.AgentClients ?? new AgentClientSettings())
  };

  private static AgentClientSettings Clone(AgentClientSettings settings) => new()
  {
    EnabledClients = settings.EnabledClients?.ToList() ?? [],
    GuidanceVersion = settings.GuidanceVersion
  };

  /// <summary>Most recently loaded options per project root.</summary>
  private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ProjectOptionsEntry>
    _projects = new(StringComparer.OrdinalIgnoreCase);

  private sealed record ProjectOptionsEntry(DodaluProject Project);
}
