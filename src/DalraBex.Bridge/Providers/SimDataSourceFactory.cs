/*
 * Picks the data source for the configured kind: one of the three fixed candidates, or, for any
 * other kind, an AutomaticSimDataSource given all candidates in priority order and the probe.
 */
using DalraBex.Bridge.Contracts;

namespace DalraBex.Bridge.Providers;

public static class SimDataSourceFactory
{
    public static ISimDataSource Create(
        BridgeDataSourceKind kind,
        SimDataSourceCandidates candidates,
        SimDataSourceProbe probe)
    {
        return kind switch
        {
            BridgeDataSourceKind.SimConnect => candidates.SimConnect,
            BridgeDataSourceKind.XPlane => candidates.XPlane,
            BridgeDataSourceKind.Fsuipc => candidates.Fsuipc,
            _ => new AutomaticSimDataSource(candidates.InPriorityOrder, probe)
        };
    }
}
