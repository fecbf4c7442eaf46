using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using VelmeRex.MetalChain.Abstractions;

namespace VelmeRex.Dodalu.Core;

/// <summary>How the app and the MCP server put the core into their service container.</summary>
public static class DodaluCoreServiceCollectionExtensions
{
    /// <summary>
    /// Registers the mediator, every core request handler (transient), and the stores and services
    /// as singletons, so all handlers share one gate per store. Per-user paths are read from
    /// <see cref="DodaluLocalState.Root"/> when each singleton is first built.
    /// </summary>
    public static IServiceCollection AddDodaluCore(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddMetalChain();
        services.AddMetalChainHandlers(typeof(DodaluCoreServiceCollectionExtensions).Assembly);
        services.TryAddSingleton<DodaluLookStore>();
        services.TryAddSingleton<DodaluLookSeedService>();
        services.TryAddSingleton<DodaluBoardStore>();
        services.TryAddSingleton<DodaluWorkStore>();
        services.TryAddSingleton<CardBackingDocumentService>();
        services.TryAddSingleton<CardAttachmentService>();
        services.TryAddSingleton<CardClipboardOperations>();
        services.TryAddSingleton<DodaluProjectCatalog>();
        services.TryAddSingleton<BoardTemplateStore>();
        services.TryAddSingleton<DodaluBoardMcpFacade>();
        return services;
    }
}
