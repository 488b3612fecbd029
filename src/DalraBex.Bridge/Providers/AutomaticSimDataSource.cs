/*
 * Defers the choice of simulator data source until a connect attempt succeeds. The probe is asked
 * to pick among the candidates in priority order, and its pick is kept only if it reports
 * connected. After that, every call forwards to the kept source, and no new probe is made. Until
 * then, reads return null, writes return false, disconnect does nothing and `Simulator` reports
 * "msfs".
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DalraBex.Bridge.Contracts;

namespace DalraBex.Bridge.Providers;

public sealed class AutomaticSimDataSource : ISimDataSource
{
    private readonly IReadOnlyList<ISimDataSource> _candidatesInPriorityOrder;
    private readonly SimDataSourceProbe _probe;

    private ISimDataSource? _selectedDataSource;

    public AutomaticSimDataSource(
        IReadOnlyList<ISimDataSource> candidatesInPriorityOrder,
        SimDataSourceProbe probe)
    {
        _candidatesInPriorityOrder = candidatesInPriorityOrder;
        _probe = probe;
    }

    /// <summary>
    /// Reports "msfs" whenever no source has been selected yet.
    /// </summary>
    public string Simulator => _selectedDataSource?.Simulator ?? "msfs";

    public string? SimulatorVersion => _selectedDataSource?.SimulatorVersion;

    public bool IsConnected => _selectedDataSource?.IsConnected == true;

    public async ValueTask<bool> TryConnectAsync(CancellationToken cancellationToken)
    {
        // Once a source is kept, later connect attempts go only to it, even after it has
        // disconnected.
        if (_selectedDataSource != null)
        {
            return await _selectedDataSource.TryConnectAsync(cancellationToken);
        }

        var selected = await _probe.SelectAsync(_candidatesInPriorityOrder, cancellationToken);
        // An unconnected pick is not stored, so the next call probes all candidates again.
        if (!selected.IsConnected)
        {
            return false;
        }

        _selectedDataSource = selected;
        return true;
    }

    public Task<SimSnapshot?> TryReadSnapshotAsync(CancellationToken cancellationToken)
    {
        return _selectedDataSource?.TryReadSnapshotAsync(cancellationToken) ?? Task.FromResult<SimSnapshot?>(null);
    }

    public ValueTask DisconnectAsync(CancellationToken cancellationToken)
    {
        return _selectedDataSource?.DisconnectAsync(cancellationToken) ?? ValueTask.CompletedTask;
    }

    public bool TryWriteLVar(string name, double value)
    {
        // Comparing with `true` turns the null of an unselected source into false.
        return _selectedDataSource?.TryWriteLVar(name, value) == true;
    }
}
