using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Mcp;

// The core is joined as the app joins it; stdout carries only the protocol (the server logs nothing).
await using var services = new ServiceCollection().AddDodaluCore().BuildServiceProvider();
var options = new McpServerOptions { Handlers = DodaluMcpTools.CreateHandlers(services.GetRequiredService<DodaluBoardMcpFacade>()) };
await using var server = McpServer.Create(new StdioServerTransport("VelmeRex.Dodalu.Mcp"), options, null, services);
await server.RunAsync();
