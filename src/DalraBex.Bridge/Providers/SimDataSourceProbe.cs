namespace DalraBex.Bridge.Providers;

/// <summary>Tries the candidates in turn and picks the first that connects.</summary>
public sealed class SimDataSourceProbe
{
    /// <summary>
    /// Returns the first candidate that connects; when none does, the last one, which is not
    /// connected, so callers check <see cref="ISimDataSource.IsConnected"/>.
    /// </summary>
    public async ValueTask<ISimDataSource> SelectAsync(
        IReadOnlyList<ISimDataSource> candidatesInPriorityOrder,
        CancellationToken cancellationToken)
    {
        foreach (var candidate in candidatesInPriorityOrder)
        {
            if (await candidate.TryConnectAsync(cancellationToken))
            {
                return candidate;
            }
        }

        return candidatesInPriorityOrder[^1];
    }
}
