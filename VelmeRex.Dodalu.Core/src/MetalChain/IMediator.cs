namespace VelmeRex.MetalChain;

/// <summary>Sends a request to the handler registered for its type.</summary>
public interface IMediator
{
    Task<TResponse> Send<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default);
}
