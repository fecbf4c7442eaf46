using VelmeRex.Dodalu.App.Services;

namespace VelmeRex.Dodalu.App.Tests;

[Collection(nameof(LaunchArguments))]
public sealed class McpRegistrationServiceTests
{
    /// <summary>Each client's default config file under the temp HOME, seeded with an entry of the user's own.</summary>
    private static readonly (string Path, string OtherEntry)[] Configs =
    [
        (".codex/config.toml", "model = \"o3\"\n\n[mcp_servers.other]\ncommand = \"other-server\"\n"),
        (".cursor/mcp.json", """{ "mcpServers": { "other": { "command": "other-server" } } }"""),
        (".config/Code/User/mcp.json", """{ "servers": { "other": { "command": "other-server" } }, "inputs": [] }"""),
        (".config/Claude/claude_desktop_config.json", """{ "mcpServers": { "other": { "command": "other-server" } } }"""),
    ];

    [Fact]
    public async Task Registration_installs_turns_stale_is_repaired_and_uninstalls_keeping_other_entries()
    {
        TestEnvironment.SkipWhereHomeIsNotRedirected();
        foreach (var (path, other) in Configs)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HomePath(path))!);
            await File.WriteAllTextAsync(HomePath(path), other);
        }

        // Built as the program builds it (DodaluUninstallCleanup), on the default per-user paths.
        IMcpClientAdapter[] adapters =
            [new CodexMcpClientAdapter(), new CursorMcpClientAdapter(), new CopilotMcpClientAdapter(), new ClaudeMcpClientAdapter()];
        var registration = new McpRegistrationService(adapters);
        Assert.True(McpRegistrationService.TryResolveMcpExecutablePath(out var command, out _));
        Assert.All(await registration.GetNeedingSetupAsync(Enum.GetValues<McpClientKind>()), status => Assert.False(status.IsInstalled));

        await registration.InstallOrUpdateAsync(Enum.GetValues<McpClientKind>());
        Assert.All(await registration.GetStatusAllAsync(), status =>
            Assert.Equal((true, true, false, command), (status.IsDetected, status.IsInstalled, status.IsStale, status.ConfiguredCommand)));
        Assert.Empty(await registration.GetNeedingSetupAsync(Enum.GetValues<McpClientKind>()));
        AssertOtherEntriesKept();

        // The app moved: every registration still names the old executable.
        foreach (var adapter in adapters)
            await adapter.InstallAsync("/old/install/VelmeRex.Dodalu.Mcp");
        Assert.All(await registration.GetStatusAllAsync(), status => Assert.True(status.IsStale));

        try
        {
            LaunchArguments.Configure(["--leave-mcp"]);
            await registration.RepairStaleRegistrationsAsync();
            Assert.All(await registration.GetStatusAllAsync(), status => Assert.True(status.IsStale));
        }
        finally
        {
            LaunchArguments.Configure([]);
        }

        await registration.RepairStaleRegistrationsAsync([McpClientKind.Cursor]);
        Assert.Equal([McpClientKind.Cursor], (await registration.GetStatusAllAsync()).Where(status => !status.IsStale).Select(status => status.Kind));
        await registration.RepairStaleRegistrationsAsync();
        Assert.All(await registration.GetStatusAllAsync(), status => Assert.Equal((false, command), (status.IsStale, status.ConfiguredCommand)));
        AssertOtherEntriesKept();

        await registration.UninstallAllAsync();
        Assert.All(await registration.GetStatusAllAsync(), status => Assert.False(status.IsInstalled));
        AssertOtherEntriesKept();
    }

    [Fact]
    public async Task A_codex_table_header_with_a_trailing_comment_is_still_found_and_replaced()
    {
        var config = Path.Combine(Path.GetTempPath(), "dodalu-codex-" + Guid.NewGuid().ToString("N"), "config.toml");
        var adapter = new CodexMcpClientAdapter(config);
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        await File.WriteAllTextAsync(config,
            "[mcp_servers.dodalu] # added by hand\ncommand = \"/old/install/VelmeRex.Dodalu.Mcp\"\n\n[mcp_servers.other] # mine\ncommand = \"other-server\"\n");
        Assert.Equal("/old/install/VelmeRex.Dodalu.Mcp", (await adapter.GetStatusAsync("/new/VelmeRex.Dodalu.Mcp", null)).ConfiguredCommand);

        await adapter.InstallAsync("/new/VelmeRex.Dodalu.Mcp");

        var text = await File.ReadAllTextAsync(config);
        Assert.Single(text.Split("[mcp_servers.dodalu]").Skip(1));
        Assert.Contains("[mcp_servers.other] # mine\ncommand = \"other-server\"", text.ReplaceLineEndings("\n"));
        Assert.Equal("/new/VelmeRex.Dodalu.Mcp", (await adapter.GetStatusAsync("/new/VelmeRex.Dodalu.Mcp", null)).ConfiguredCommand);
    }

    [Fact]
    public async Task Probe_gets_answers_to_initialize_and_ping_from_the_server_beside_the_app()
    {
        var result = await McpRegistrationService.ProbeServerAsync();

        Assert.True(result.IsOnline, result.Detail);
        Assert.EndsWith("VelmeRex.Dodalu.Mcp" + (OperatingSystem.IsWindows() ? ".exe" : ""), result.ExecutablePath);
        Assert.False(string.IsNullOrWhiteSpace(result.Version));
    }

    private static string HomePath(string relative) => Path.Combine(TestEnvironment.Home, relative);

    private static void AssertOtherEntriesKept()
    {
        foreach (var (path, _) in Configs)
            Assert.Contains("other-server", File.ReadAllText(HomePath(path)));
        Assert.Contains("model = \"o3\"", File.ReadAllText(HomePath(Configs[0].Path)));
        Assert.Contains("\"inputs\"", File.ReadAllText(HomePath(Configs[2].Path)));
    }
}
