using DalraBex.Bridge.Providers;

namespace DalraBex.Bridge.Tests;

/// <summary>A data source whose simulator runs while <see cref="SimulatorRunning"/> is set.</summary>
internal sealed class FakeSimDataSource(string simulator = "msfs") : ISimDataSource
{
    private static readonly SimSnapshot Snapshot = new(
        true, false, 0, 0, 0, 0, 0, 0, 0, false, 0, 0, 0,
        false, false, false, false, false, false, false, 0, false, false, 0, 0, false);

    public bool SimulatorRunning { get; set; }

    public int ConnectAttempts { get; private set; }

    public int Disconnects { get; private set; }

    public Exception? ReadFailure { get; set; }

    public string Simulator => simulator;

    public bool IsConnected { get; private set; }

    public ValueTask<bool> TryConnectAsync(CancellationToken cancellationToken)
    {
        ConnectAttempts++;
        IsConnected = SimulatorRunning;
        return ValueTask.FromResult(IsConnected);
    }

    public Task<SimSnapshot?> TryReadSnapshotAsync(CancellationToken cancellationToken)
    {
        if (ReadFailure is not null)
        {
            throw ReadFailure;
        }

        IsConnected = SimulatorRunning;
        return Task.FromResult(IsConnected ? Snapshot : null);
    }

    public ValueTask DisconnectAsync(CancellationToken cancellationToken)
    {
        Disconnects++;
        IsConnected = false;
        return ValueTask.CompletedTask;
    }

    public bool TryWriteLVar(string name, double value) => IsConnected;
}
