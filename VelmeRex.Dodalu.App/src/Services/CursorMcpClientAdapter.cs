/*
 * Implements IMcpClientAdapter for Cursor's user-global MCP file by keeping a "dodalu" stdio entry
 * under its "mcpServers" object. By default only the mcp.json file in the .cursor folder of the
 * user profile is read or written, so project-level Cursor config files are left alone. A path
 * passed in is made absolute instead. Status reads, install, uninstall and snippet formatting all
 * go through McpJsonRegistration with the same section key and server name. Read errors are
 * reported in the status rather than thrown.
 */
using System.Text.Json.Nodes;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Cursor user-global MCP. Does not overwrite project <c>.cursor/mcp.json</c> (project MCP still works).
/// </summary>
public sealed class CursorMcpClientAdapter : IMcpClientAdapter
{
    private const string ServerName = "dodalu";

    public CursorMcpClientAdapter(string? configPath = null)
    {
        ConfigPath = string.IsNullOrWhiteSpace(configPath)
            ? GetConfigPath()
            : Path.GetFullPath(configPath);
    }

    public McpClientKind Kind => McpClientKind.Cursor;
    public string DisplayName => "Cursor";
    public string ConfigPath { get; }
    /// <summary>
    /// The .cursor folder alone counts as detection, so an installed Cursor with no mcp.json yet is
    /// still detected.
    /// </summary>
    public bool IsDetected => Directory.Exists(Path.GetDirectoryName(ConfigPath)!) || File.Exists(ConfigPath);

    public async Task<McpClientStatus> GetStatusAsync(string expectedCommand, string expectedVersion)
    {
        string? configuredCommand = null;
        string? error = null;
        // File read and parse failures become the status error text, and the configured command
        // stays null.
        try
        {
            if (File.Exists(ConfigPath))
            {
                var text = await File.ReadAllTextAsync(ConfigPath);
                configuredCommand = ReadConfiguredCommand(text);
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
        // The directory is created first so that saving works on a machine where the .cursor
        // folder does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        var root = await McpJsonRegistration.LoadObjectAsync(ConfigPath);
        // Only the dodalu key is replaced; the same JSON object built here is also the one
        // FormatSnippet shows.
        McpJsonRegistration.EnsureObject(root, "mcpServers")[ServerName] = BuildServerObject(command);
        await McpJsonRegistration.SaveAsync(ConfigPath, root);
    }

    public Task UninstallAsync() =>
        McpJsonRegistration.RemoveServerAsync(ConfigPath, "mcpServers", ServerName);

    public string BuildInstallSnippet(string command) =>
        McpJsonRegistration.FormatSnippet("mcpServers", ServerName, BuildServerObject(command));

    private static JsonObject BuildServerObject(string command) => new()
    {
        ["type"] = "stdio",
        ["command"] = command,
        ["args"] = new JsonArray()
    };

    private static string GetConfigPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".cursor",
            "mcp.json");

    /// <summary>
    /// Reads the same section and server name that install writes, so status matches what
    /// InstallAsync wrote.
    /// </summary>
    private static string? ReadConfiguredCommand(string text) =>
        McpJsonRegistration.ReadServerCommand(text, "mcpServers", ServerName);
}
