/*
 * Abstraction for asynchronously reading the current simulator state as a payload.
 */
namespace DalraBex.Bridge.Contracts;

public interface ISimStateProvider
{
    ValueTask<SimStatePayload> ReadCurrentStateAsync(CancellationToken cancellationToken);
}
