using System.Collections.Concurrent;
using System.Reflection;

namespace VelmeRex.MetalChain;

/// <summary>
/// Resolves <see cref="IRequestHandler{TRequest,TResponse}"/> for the request's runtime type from
/// the service provider on every send, so handler lifetimes are the container's.
/// </summary>
public sealed class Mediator(IServiceProvider services) : IMediator
{
    private static readonly ConcurrentDictionary<(Type Request, Type Response), (Type Handler, MethodInfo Handle)> HandlerTypes = new();

    public Task<TResponse> Send<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var (handlerType, handle) = HandlerTypes.GetOrAdd((request.GetType(), typeof(TResponse)), static key =>
        {
            var type = typeof(IRequestHandler<,>).MakeGenericType(key.Request, key.Response);
            return (type, type.GetMethod("Handle")!);
        });
        var handler = services.GetService(handlerType)
            ?? throw new InvalidOperationException($"No handler is registered for {request.GetType().Name}.");
        // DoNotWrapExceptions lets a handler's own exception reach the caller unchanged.
        return (Task<TResponse>)handle.Invoke(handler, BindingFlags.DoNotWrapExceptions, null, [request, cancellationToken], null)!;
    }
}
