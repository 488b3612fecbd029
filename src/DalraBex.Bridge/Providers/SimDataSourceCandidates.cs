namespace DalraBex.Bridge.Providers;

/// <summary>Every data source the bridge knows; <see cref="InPriorityOrder"/> is the order automatic selection tries them in.</summary>
public sealed record SimDataSourceCandidates(ISimDataSource SimConnect, ISimDataSource XPlane, ISimDataSource Fsuipc)
{
    public IReadOnlyList<ISimDataSource> InPriorityOrder => [SimConnect, XPlane, Fsuipc];
}
