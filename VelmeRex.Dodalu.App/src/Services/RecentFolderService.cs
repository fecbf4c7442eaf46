/*
 * Loads and saves application settings as one JSON file, by default in a Dodalu folder under the
 * user's application-data folder. Loading returns default settings when the file is missing or
 * cannot be read; saving creates the folder first.
 */
using VelmeRex.Dodalu.App.Models;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Lightweight JSON store for the application settings. Board content does not live
/// here—see <see cref="VelmeRex.Dodalu.Core.DodaluLocalState"/>.
/// </summary>
public sealed class RecentFolderService
{
  private readonly string _settingsPath;

  /// <param name="settingsPath">Defaults to <c>%APPDATA%\Dodalu\settings.json</c>.</param>
  public RecentFolderService(string? settingsPath = null)
  {
    // DoNotVerify returns the path even if the folder does not exist yet.
    var home = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
    _settingsPath = settingsPath ?? Path.Combine(home, "Dodalu", "settings.json");
  }

  public async Task<AppSettings> LoadAsync()
  {
    if (!File.Exists(_settingsPath))
    {
      return new AppSettings();
    }

    try
    {
      return await JsonFile.ReadAsync<AppSettings>(_settingsPath) ?? new AppSettings();
    }
    catch
    {
      return new AppSettings();
    }
  }

  public async Task SaveAsync(AppSettings settings)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
    await JsonFile.WriteAsync(_settingsPath, settings);
  }
}
