/*
 * Implements IMcpClientAdapter for the VS Code user MCP file by keeping a "dodalu" stdio entry
 * under its "servers" object. The path defaults to Code\User\mcp.json in the roaming application
 * data folder. A path passed in is made absolute. Loading, merging, saving, removing and status
 * building go through McpJsonRegistration helpers, and install sets only the dodalu key. The
 * server object is built in one place, so the written entry and the snippet shown to the user
 * always match.
 */
using System.Text.Json.Nodes;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// VS Code / Copilot user MCP (<c>%APPDATA%\Code\User\mcp.json</c>). Optional; skipped when not detected.
/// </summary>
public sealed class CopilotMcpClientAdapter : IMcpClientAdapter
{
    private const string ServerName = "dodalu";

    public CopilotMcpClientAdapter(string? configPath = null)
    {
        ConfigPath = string.IsNullOrWhiteSpace(configPath)
            ? GetConfigPath()
            : Path.GetFullPath(configPath);
    }

    public McpClientKind Kind => McpClientKind.Copilot;
    public string DisplayName => "Copilot / VS Code";
    public string ConfigPath { get; }
    /// <summary>
    /// The parent folder alone is enough, so an existing VS Code user folder counts as detected
    /// before any mcp.json is written.
    /// </summary>
    public bool IsDetected => Directory.Exists(Path.GetDirectoryName(ConfigPath)!) || File.Exists(ConfigPath);

    public async Task<McpClientStatus> GetStatusAsync(string expectedCommand, string expectedVersion)
    {
        string? configuredCommand = null;
        string? error = null;
        // Any read or parse failure is passed on as the status error instead of being thrown, and
        // the configured command stays null.
        try
        {
            if (File.Exists(ConfigPath))
            {
                var text = await File.ReadAllTextAsync(ConfigPath);
                configuredCommand = McpJsonRegistration.ReadServerCommand(text, "servers", ServerName);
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
        // The parent directory is created before loading, so the first install can save into a
        // folder that did not yet exist.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        var root = await McpJsonRegistration.LoadObjectAsync(ConfigPath);
        McpJsonRegistration.EnsureObject(root, "servers")[ServerName] = BuildServerObject(command);
        await McpJsonRegistration.SaveAsync(ConfigPath, root);
    }

    public Task UninstallAsync() =>
        McpJsonRegistration.RemoveServerAsync(ConfigPath, "servers", ServerName);

    public string BuildInstallSnippet(string command) =>
        McpJsonRegistration.FormatSnippet("servers", ServerName, BuildServerObject(command));

    /// <summary>
    /// The "gallery" flag set to false is what sets this entry apart from the Cursor one.
    /// </summary>
    private static JsonObject BuildServerObject(string command) => new()
    {
        ["type"] = "stdio",
        ["command"] = command,
        ["args"] = new JsonArray(),
        ["gallery"] = false
    };

    /// <summary>
    /// DoNotVerify returns the application data path even when the folder is missing, so ConfigPath
    /// can always be computed.
    /// </summary>
    private static string GetConfigPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Code",
            "User",
            "mcp.json");
}
