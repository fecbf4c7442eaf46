/*
 * Starts the MCP server executable as a child process and talks to it with line-delimited JSON-RPC
 * over standard input and output. It checks initialization, the tool list, a card created and then
 * listed through tools, and a call to an unknown tool. A board is first opened in-process through
 * the mediator against a temporary state folder, and the child is given the same data folder
 * through environment variables.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Mcp.Tests;

public sealed class StdioServerTests
{
    [Fact]
    public async Task Server_lists_the_tools_and_hands_calls_to_the_board()
    {
        var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dodalu-mcp-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        var board = Directory.CreateDirectory(Path.Combine(temp, "board")).FullName;
        var data = Path.Combine(temp, "data");
        // Local state for the in-process services goes under the temporary data folder rather than
        // the user's own.
        DodaluLocalState.SetRootOverride(Path.Combine(data, DodaluLocalState.StateFolderName));
        await using (var services = new ServiceCollection().AddDodaluCore().BuildServiceProvider())
        {
            await services.GetRequiredService<IMediator>().Send(new GetBoardRequest(board));
        }

        // The server is found the way the app finds it: an executable beside the running program.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "VelmeRex.Dodalu.Mcp.exe" : "VelmeRex.Dodalu.Mcp"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true
        };
        // Both platform data-folder variables point at data, the folder the in-process override is
        // rooted in, so the server is expected to find the board state prepared above.
        start.Environment["XDG_DATA_HOME"] = data;
        start.Environment["LOCALAPPDATA"] = data;
        using var server = Process.Start(start)!;
        var nextId = 0;
        async Task<JsonNode> Send(string method, JsonObject parameters)
        {
            var id = ++nextId;
            await server.StandardInput.WriteLineAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters }.ToJsonString());
            await server.StandardInput.FlushAsync();
            // Replies are matched by id, and any other line, such as a notification, is read past;
            // each read gives up after 30 seconds, and a closed output stream ends the wait with
            // EndOfStreamException.
            while (true)
            {
                var line = await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)) ?? throw new EndOfStreamException();
                var message = JsonNode.Parse(line)!;
                // A reply without result, such as a JSON-RPC error, fails the test with the raw
                // line.
                if (message["id"]?.GetValue<int>() == id) return message["result"] ?? throw new InvalidOperationException(line);
            }
        }
        JsonObject Call(string tool, JsonObject arguments) => new() { ["name"] = tool, ["arguments"] = arguments };

        try
        {
            var init = await Send("initialize", new JsonObject { ["protocolVersion"] = "2025-06-18", ["capabilities"] = new JsonObject(), ["clientInfo"] = new JsonObject { ["name"] = "test", ["version"] = "1" } });
            // A notification carries no id and gets no reply, so nothing is awaited; the flush in
            // the next Send pushes it out.
            await server.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
            var tools = (await Send("tools/list", []))["tools"]!.AsArray();
            var created = await Send("tools/call", Call("dodalu_create_card", new JsonObject { ["projectRoot"] = board, ["title"] = "From agent", ["stage"] = "doing" }));
            var listed = await Send("tools/call", Call("dodalu_list_cards", new JsonObject { ["projectRoot"] = board, ["stage"] = "doing" }));
            // An unknown tool is expected as a normal result flagged isError, since an error reply
            // would make Send throw.
            var unknown = await Send("tools/call", Call("dodalu_nope", []));

            Assert.Equal("VelmeRex.Dodalu.Mcp", init["serverInfo"]!["name"]!.GetValue<string>());
            Assert.Equal(20, tools.Count);
            var createTool = tools.Single(tool => tool!["name"]!.GetValue<string>() == "dodalu_create_card")!;
            Assert.Contains("parent", createTool["inputSchema"]!["properties"]!.AsObject().Select(property => property.Key));
            Assert.Null(created["isError"]);
            // The list tool returns its cards as JSON text inside the first content item.
            var cards = JsonNode.Parse(listed["content"]![0]!["text"]!.GetValue<string>())!["cards"]!.AsArray();
            Assert.Equal("From agent", Assert.Single(cards)!["title"]!.GetValue<string>());
            Assert.True(unknown["isError"]!.GetValue<bool>());
            Assert.Contains("dodalu_nope", unknown["content"]![0]!["text"]!.GetValue<string>());
        }
        finally
        {
            // Closing standard input ends the session, and the server must then exit within 10
            // seconds before the folder is deleted.
            server.StandardInput.Close();
            await server.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Directory.Delete(temp, recursive: true);
        }
    }
}
