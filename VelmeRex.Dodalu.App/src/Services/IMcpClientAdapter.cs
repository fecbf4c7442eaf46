namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// One AI client's user-level MCP configuration: reads, writes and removes the "dodalu" server
/// entry in that client's config file, leaving every other entry as it was.
/// </summary>
public interface IMcpClientAdapter
{
    McpClientKind Kind { get; }

    string DisplayName { get; }

    string ConfigPath { get; }

    /// <summary>True when the client looks installed on this machine.</summary>
    bool IsDetected { get; }

    Task<McpClientStatus> GetStatusAsync(string expectedCommand, string expectedVersion);

    Task InstallAsync(string command);

    Task UninstallAsync();

    /// <summary>The config text the install writes, for showing to the user.</summary>
    string BuildInstallSnippet(string command);
}
