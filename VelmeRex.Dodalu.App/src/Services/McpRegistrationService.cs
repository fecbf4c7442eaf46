using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Registers the Dodalu MCP server (the <c>VelmeRex.Dodalu.Mcp</c> executable published beside
/// the app) with each AI client's user-level config, through one adapter per client.
/// </summary>
public sealed class McpRegistrationService
{
    public const string McpExecutableName = "VelmeRex.Dodalu.Mcp";

    /// <summary>How long the probe waits for the server to answer initialize and ping.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(20);

    public McpRegistrationService(IEnumerable<IMcpClientAdapter> adapters)
    {
        Adapters = adapters.ToList();
    }

    public IReadOnlyList<IMcpClientAdapter> Adapters { get; }

    public Task<IReadOnlyList<McpClientStatus>> GetStatusAllAsync() => GetStatusesAsync(Adapters);

    /// <summary>Detected clients among <paramref name="kinds"/> with no registration or a stale one.</summary>
    public async Task<IReadOnlyList<McpClientStatus>> GetNeedingSetupAsync(IEnumerable<McpClientKind> kinds)
    {
        var statuses = await GetStatusesAsync(AdaptersFor(kinds));
        return statuses.Where(status => status.IsDetected && (!status.IsInstalled || status.IsStale)).ToList();
    }

    /// <summary>Writes the server entry for each kind; throws when the server executable is not found.</summary>
    public async Task InstallOrUpdateAsync(IEnumerable<McpClientKind> kinds)
    {
        if (!TryResolveMcpExecutablePath(out var command, out var error))
            throw new InvalidOperationException(error);
        foreach (var adapter in AdaptersFor(kinds))
            await adapter.InstallAsync(command);
    }

    /// <summary>
    /// Rewrites registrations that point at another command (e.g. an older install path). Does
    /// nothing when the app was started with <see cref="LaunchArguments.LeaveMcpFlag"/> or the
    /// server executable is not found. Clients without a registration are left alone.
    /// </summary>
    public async Task RepairStaleRegistrationsAsync(IEnumerable<McpClientKind>? kinds = null)
    {
        if (LaunchArguments.LeaveMcp || !TryResolveMcpExecutablePath(out var command, out _))
            return;
        foreach (var adapter in kinds is null ? Adapters : AdaptersFor(kinds))
        {
            var status = await adapter.GetStatusAsync(command, ExpectedVersion);
            if (status.IsInstalled && status.IsStale)
                await adapter.InstallAsync(command);
        }
    }

    public async Task UninstallAllAsync()
    {
        foreach (var adapter in Adapters)
            await adapter.UninstallAsync();
    }

    /// <summary>The absolute path of the server executable in the app's own folder.</summary>
    public static bool TryResolveMcpExecutablePath(out string command, out string? error)
    {
        var fileName = OperatingSystem.IsWindows() ? McpExecutableName + ".exe" : McpExecutableName;
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        if (File.Exists(path))
        {
            command = path;
            error = null;
            return true;
        }

        command = "";
        error = $"{fileName} was not found beside the desktop app ({AppContext.BaseDirectory}).";
        return false;
    }

    /// <summary>
    /// Starts the server over stdio and sends JSON-RPC initialize, the initialized notification and
    /// ping, one JSON message a line. Online only when both requests get a result.
    /// </summary>
    public static async Task<McpServerProbeResult> ProbeServerAsync()
    {
        if (!TryResolveMcpExecutablePath(out var path, out var error))
            return new McpServerProbeResult(false, "", "", error!);

        var startInfo = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };
        using var timeout = new CancellationTokenSource(ProbeTimeout);
        Process? process = null;
        try
        {
            process = Process.Start(startInfo) ?? throw new InvalidOperationException("The server did not start.");
            // stderr is drained so a chatty server cannot block on a full pipe.
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();

            var initialize = await RequestAsync(process, 1, "initialize", new JsonObject
            {
                ["protocolVersion"] = "2025-06-18",
                ["capabilities"] = new JsonObject(),
                ["clientInfo"] = new JsonObject { ["name"] = "Dodalu", ["version"] = ExpectedVersion }
            }, timeout.Token);
            await WriteMessageAsync(process, new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "notifications/initialized"
            });
            await RequestAsync(process, 2, "ping", null, timeout.Token);

            var version = initialize["serverInfo"]?["version"]?.ToString();
            return new McpServerProbeResult(true, path, version ?? "Unknown", "Dodalu MCP responded to initialize and ping.");
        }
        catch (OperationCanceledException)
        {
            return new McpServerProbeResult(false, path, "", $"Dodalu MCP did not answer within {ProbeTimeout.TotalSeconds:0} seconds.");
        }
        catch (Exception ex)
        {
            return new McpServerProbeResult(false, path, "", $"Dodalu MCP probe failed: {ex.Message}");
        }
        finally
        {
            if (process is not null)
            {
                try
                {
                    if (!process.HasExited)
                        process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Already gone.
                }

                process.Dispose();
            }
        }
    }

    private static string ExpectedVersion =>
        typeof(McpRegistrationService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(McpRegistrationService).Assembly.GetName().Version?.ToString()
        ?? "";

    private IEnumerable<IMcpClientAdapter> AdaptersFor(IEnumerable<McpClientKind> kinds)
    {
        var wanted = kinds.ToHashSet();
        return Adapters.Where(adapter => wanted.Contains(adapter.Kind));
    }

    /// <summary>Compares against the resolved executable; "" when it is not found, so nothing is stale.</summary>
    private static async Task<IReadOnlyList<McpClientStatus>> GetStatusesAsync(IEnumerable<IMcpClientAdapter> adapters)
    {
        TryResolveMcpExecutablePath(out var command, out _);
        var statuses = new List<McpClientStatus>();
        foreach (var adapter in adapters)
            statuses.Add(await adapter.GetStatusAsync(command, ExpectedVersion));
        return statuses;
    }

    /// <summary>
    /// Sends one request and reads stdout lines until the response with the same id. Lines that
    /// are not JSON, and other messages, are skipped. An error response throws.
    /// </summary>
    private static async Task<JsonNode> RequestAsync(
        Process process,
        int id,
        string method,
        JsonObject? parameters,
        CancellationToken cancellationToken)
    {
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
        if (parameters is not null)
            request["params"] = parameters;
        await WriteMessageAsync(process, request);

        while (true)
        {
            var line = await process.StandardOutput.ReadLineAsync(cancellationToken)
                ?? throw new InvalidOperationException($"The server closed its output before answering {method}.");
            JsonNode? message;
            try
            {
                message = JsonNode.Parse(line);
            }
            catch (JsonException)
            {
                continue;
            }

            if (message?["id"] is not JsonValue responseId || !responseId.TryGetValue<int>(out var number) || number != id)
                continue;
            if (message["error"] is { } rpcError)
                throw new InvalidOperationException($"{method} failed: {rpcError["message"]?.ToString() ?? rpcError.ToJsonString()}");
            return message["result"] ?? new JsonObject();
        }
    }

    private static async Task WriteMessageAsync(Process process, JsonObject message)
    {
        await process.StandardInput.WriteLineAsync(message.ToJsonString());
        await process.StandardInput.FlushAsync();
    }
}
