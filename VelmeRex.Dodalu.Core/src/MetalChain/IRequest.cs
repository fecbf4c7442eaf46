namespace VelmeRex.MetalChain;

/// <summary>
/// Marks a request that the mediator hands to exactly one handler, which answers it with
/// <typeparamref name="TResponse"/>.
/// </summary>
public interface IRequest<out TResponse>
{
}
