using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace VelmeRex.MetalChain.Abstractions;

/// <summary>Puts the mediator and request handlers into a service collection.</summary>
public static class MetalChainServiceCollectionExtensions
{
    /// <summary>Registers <see cref="IMediator"/> as a singleton over the built provider.</summary>
    public static IServiceCollection AddMetalChain(this IServiceCollection services)
    {
        services.TryAddSingleton<IMediator>(provider => new Mediator(provider));
        return services;
    }

    /// <summary>
    /// Registers every non-abstract class in <paramref name="assembly"/> that implements
    /// <see cref="IRequestHandler{TRequest,TResponse}"/> as transient, under each handler interface it implements.
    /// </summary>
    public static IServiceCollection AddMetalChainHandlers(this IServiceCollection services, System.Reflection.Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(static type => type is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false }))
        {
            foreach (var handlerInterface in type.GetInterfaces()
                         .Where(static i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequestHandler<,>)))
                services.TryAddTransient(handlerInterface, type);
        }
        return services;
    }
}
