using DalraBex.Bridge.Contracts;
using DalraBex.Bridge.Providers;
using DalraBex.Bridge.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;

namespace DalraBex.Bridge.Tests;

public class DataSourceSelectionTests
{
    [Fact]
    public async Task ReconnectWaitsDoubleUpToTheCapAndStartOverOnceConnected()
    {
        var source = new FakeSimDataSource();
        var time = new FakeTimeProvider();
        var provider = new SimStateProvider(
            source,
            Options.Create(new BridgeOptions { ReconnectBaseIntervalMs = 1000, ReconnectMaxIntervalMs = 3000 }),
            time,
            NullLogger<SimStateProvider>.Instance);

        async Task<SimStatePayload> ReadAfter(int milliseconds)
        {
            time.Advance(TimeSpan.FromMilliseconds(milliseconds));
            return await provider.ReadCurrentStateAsync(CancellationToken.None);
        }

        // (wait before the read, connection attempts so far): at once, then 1 s, 2 s, and 3 s, the cap, twice.
        foreach (var (wait, attempts) in new[] { (0, 1), (999, 1), (1, 2), (1999, 2), (1, 3), (2999, 3), (1, 4), (2999, 4), (1, 5) })
        {
            Assert.False((await ReadAfter(wait)).Connected);
            Assert.Equal(attempts, source.ConnectAttempts);
        }

        source.SimulatorRunning = true;
        Assert.True((await ReadAfter(3000)).Connected);

        source.SimulatorRunning = false;
        Assert.False((await ReadAfter(0)).Connected);
        Assert.Equal(1, source.Disconnects);
        foreach (var (wait, attempts) in new[] { (0, 7), (999, 7), (1, 8) })
        {
            await ReadAfter(wait);
            Assert.Equal(attempts, source.ConnectAttempts);
        }
    }

    [Fact]
    public async Task AutomaticTakesTheFirstSourceThatConnectsInOrder()
    {
        var simConnect = new FakeSimDataSource("msfs");
        var xPlane = new FakeSimDataSource("xplane");
        var fsuipc = new FakeSimDataSource("fsuipc");
        var automatic = SimDataSourceFactory.Create(
            BridgeDataSourceKind.Automatic,
            new SimDataSourceCandidates(simConnect, xPlane, fsuipc),
            new SimDataSourceProbe());

        Assert.False(await automatic.TryConnectAsync(CancellationToken.None));
        Assert.False(automatic.IsConnected);

        xPlane.SimulatorRunning = fsuipc.SimulatorRunning = true;
        Assert.True(await automatic.TryConnectAsync(CancellationToken.None));
        Assert.Equal("xplane", automatic.Simulator);
        Assert.Equal((2, 2, 1), (simConnect.ConnectAttempts, xPlane.ConnectAttempts, fsuipc.ConnectAttempts));
    }
}
