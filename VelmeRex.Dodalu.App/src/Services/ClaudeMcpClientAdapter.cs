using System.Text.Json.Nodes;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Claude Desktop (<c>claude_desktop_config.json</c>): <c>%APPDATA%\Claude</c> on Windows,
/// <c>~/Library/Application Support/Claude</c> on macOS, <c>~/.config/Claude</c> elsewhere.
/// </summary>
public sealed class ClaudeMcpClientAdapter : IMcpClientAdapter
{
    private const string ServerName = "dodalu";

    public ClaudeMcpClientAdapter(string? configPath = null)
    {
        ConfigPath = string.IsNullOrWhiteSpace(configPath)
            ? GetConfigPath()
            : Path.GetFullPath(configPath);
    }

    public McpClientKind Kind => McpClientKind.Claude;
    public string DisplayName => "Claude Desktop";
    public string ConfigPath { get; }
    /// <summary>
    /// Counts as detected when the Claude folder exists, even if the config file is not there yet.
    /// </summary>
    public bool IsDetected => Directory.Exists(Path.GetDirectoryName(ConfigPath)!) || File.Exists(ConfigPath);

    public async Task<McpClientStatus> GetStatusAsync(string expectedCommand, string expectedVersion)
    {
        string? configuredCommand = null;
        string? error = null;
        try
        {
            if (File.Exists(ConfigPath))
            {
                var text = await File.ReadAllTextAsync(ConfigPath);
                configuredCommand = McpJsonRegistration.ReadServerCommand(text, "mcpServers", ServerName);
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        return McpJsonRegistration.BuildStatus(
            Kind,
            IsDetected,
            ConfigPath,
            expectedCommand,
            configuredCommand,
            expectedVersion,
            error);
    }

    public async Task InstallAsync(string command)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        var root = await McpJsonRegistration.LoadObjectAsync(ConfigPath);
        // Only the "dodalu" entry under "mcpServers" is replaced; the rest of the file (other
        // servers, preferences) is written back as loaded.
        McpJsonRegistration.EnsureObject(root, "mcpServers")[ServerName] = BuildServerObject(command);
        await McpJsonRegistration.SaveAsync(ConfigPath, root);
    }

    public Task UninstallAsync() =>
        McpJsonRegistration.RemoveServerAsync(ConfigPath, "mcpServers", ServerName);

    public string BuildInstallSnippet(string command) =>
        McpJsonRegistration.FormatSnippet("mcpServers", ServerName, BuildServerObject(command));

    /// <summary>
    /// Claude Desktop starts every configured server over stdio; it takes no "type" field.
    /// </summary>
    private static JsonObject BuildServerObject(string command) => new()
    {
        ["command"] = command,
        ["args"] = new JsonArray()
    };

    private static string GetConfigPath() =>
        Path.Combine(
            OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Claude",
            "claude_desktop_config.json");
}
