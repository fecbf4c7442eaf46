/*
 * The mediator resolves this by the request's runtime type and invokes Handle.
 */
namespace VelmeRex.MetalChain;

/// <summary>Answers one request type.</summary>
public interface IRequestHandler<in TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}
