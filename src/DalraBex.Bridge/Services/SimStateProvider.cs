/*
 * Turns each read of the streamed state into a payload. Under one lock, a read first takes the
 * result of any finished background connect attempt and starts a new attempt once the backoff time
 * has passed. It then either reads a snapshot from the source or answers the disconnected
 * snapshot. The attempt task, the next-attempt time and the current delay are shared between reads
 * and are changed only inside that lock. A failed read disconnects the source, so the next read
 * goes back down the connect path.
 */
using DalraBex.Bridge.Contracts;
using DalraBex.Bridge.Providers;
using Microsoft.Extensions.Options;

namespace DalraBex.Bridge.Services;

/// <summary>
/// Answers the streamed state from the data source. While the source is not connected it
/// answers a disconnected state and tries to connect in the background: at once, then again
/// <see cref="BridgeOptions.ReconnectBaseIntervalMs"/> after a failed try, the wait doubling
/// with each further failure up to <see cref="BridgeOptions.ReconnectMaxIntervalMs"/> and
/// starting over once connected.
/// </summary>
public sealed class SimStateProvider : ISimStateProvider
{
    /// <summary>
    /// Answered while no source is connected; every positional value is false or zero.
    /// </summary>
    private static readonly SimSnapshot DisconnectedSnapshot = new(
        false, false, 0, 0, 0, 0, 0, 0, 0, false, 0, 0, 0,
        false, false, false, false, false, false, false, 0, false, false, 0, 0, false);

    private readonly ISimDataSource _simDataSource;
    private readonly BridgeOptions _bridgeOptions;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<SimStateProvider> _logger;

    /// <summary>Streams of several clients read through one source, one at a time.</summary>
    private readonly SemaphoreSlim _readLock = new(1, 1);

    /// <summary>
    /// The source's background TryConnectAsync; null when none is running or when
    /// CompleteConnectAttempt has already taken its result.
    /// </summary>
    private Task<bool>? _connectAttempt;
    /// <summary>
    /// MinValue lets the very first read start an attempt at once.
    /// </summary>
    private DateTimeOffset _nextConnectAttemptAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Wait applied after the next failed attempt; starts at the base interval.
    /// </summary>
    private TimeSpan _reconnectDelay;

    public SimStateProvider(
        ISimDataSource simDataSource,
        IOptions<BridgeOptions> bridgeOptions,
        TimeProvider timeProvider,
        ILogger<SimStateProvider> logger)
    {
        _simDataSource = simDataSource;
        _bridgeOptions = bridgeOptions.Value;
        _timeProvider = timeProvider;
        _logger = logger;
        _reconnectDelay = TimeSpan.FromMilliseconds(_bridgeOptions.ReconnectBaseIntervalMs);
    }

    public async ValueTask<SimStatePayload> ReadCurrentStateAsync(CancellationToken cancellationToken)
    {
        await _readLock.WaitAsync(cancellationToken);

        try
        {
            // Runs before IsConnected is checked, so an attempt that succeeded since the last read
            // is seen in this one.
            CompleteConnectAttempt();

            if (!_simDataSource.IsConnected)
            {
                // Started and then checked again in the same read, so a source whose
                // TryConnectAsync completes synchronously answers connected at once; an attempt
                // still running is left for a later read.
                StartConnectAttemptWhenDue();
                CompleteConnectAttempt();
            }

            if (!_simDataSource.IsConnected)
            {
                return ToPayload(DisconnectedSnapshot, connected: false);
            }

            var snapshot = await _simDataSource.TryReadSnapshotAsync(cancellationToken);
            // A null snapshot or a source that dropped during the read counts as lost.
            // Disconnecting sends the next read down the connect path with no wait, since
            // _nextConnectAttemptAt already lies in the past.
            if (snapshot is null || !_simDataSource.IsConnected)
            {
                _logger.LogInformation("The {Simulator} data source has gone; reconnecting.", _simDataSource.Simulator);
                await _simDataSource.DisconnectAsync(cancellationToken);
                return ToPayload(DisconnectedSnapshot, connected: false);
            }

            return ToPayload(snapshot, connected: true);
        }
        finally
        {
            // In finally, so a failed or cancelled read still lets other streams in; WaitAsync
            // sits outside the try, so a cancelled wait releases nothing.
            _readLock.Release();
        }
    }

    private void CompleteConnectAttempt()
    {
        // Returns while no attempt exists or it is still running.
        if (_connectAttempt is not { IsCompleted: true } attempt)
        {
            return;
        }

        // Cleared first, so StartConnectAttemptWhenDue may start a new attempt.
        _connectAttempt = null;

        // A faulted or cancelled attempt counts as a failure, just like a false result.
        if (attempt.IsCompletedSuccessfully && attempt.Result)
        {
            _reconnectDelay = TimeSpan.FromMilliseconds(_bridgeOptions.ReconnectBaseIntervalMs);
            return;
        }

        _logger.LogInformation("No simulator connected; trying again in {Delay}.", _reconnectDelay);
        // The wait just logged is used now and doubled for the next failure; with base 1000 and
        // max 8000 ms, failures wait 1000, 2000, 4000, 8000, 8000 ms.
        _nextConnectAttemptAt = _timeProvider.GetUtcNow() + _reconnectDelay;
        _reconnectDelay = TimeSpan.FromMilliseconds(
            Math.Min(_reconnectDelay.TotalMilliseconds * 2, _bridgeOptions.ReconnectMaxIntervalMs));
    }

    /// <summary>A try that does not end at once runs on while the stream goes on; a later read takes its result.</summary>
    private void StartConnectAttemptWhenDue()
    {
        if (_connectAttempt is null && _timeProvider.GetUtcNow() >= _nextConnectAttemptAt)
        {
            // CancellationToken.None, so cancelling one read does not cancel an attempt that later
            // reads take over.
            _connectAttempt = _simDataSource.TryConnectAsync(CancellationToken.None).AsTask();
        }
    }

    /// <summary>
    /// Copies the snapshot field by field and adds the current UTC time and the source's Simulator
    /// and SimulatorVersion; connected comes from the caller, not from the snapshot.
    /// </summary>
    private SimStatePayload ToPayload(SimSnapshot snapshot, bool connected) => new(
        connected, _timeProvider.GetUtcNow().UtcDateTime, snapshot.OnGround, snapshot.Engine1Combustion,
        snapshot.GroundSpeed, snapshot.VerticalSpeed, snapshot.Latitude,
        snapshot.Longitude, snapshot.AltitudeFeet, snapshot.HeadingTrue, snapshot.BankLeftPositive,
        snapshot.ApuGeneratorSwitch, snapshot.FuelTotalKg, snapshot.AirspeedIndicatedKnots,
        snapshot.PitchDegrees, snapshot.GearHandleDown, snapshot.FlapsHandleDeployed,
        snapshot.AutopilotMaster, snapshot.LightLandingOn, snapshot.LightStrobeOn,
        snapshot.LightBeaconOn, snapshot.SpoilersArmed, snapshot.GForceRaw,
        snapshot.StallWarning, snapshot.OverspeedWarning,
        snapshot.FuelLeftLevel, snapshot.FuelRightLevel, snapshot.CrashFlag,
        snapshot.GsxBoardingState, snapshot.GsxDeboardingState,
        snapshot.GsxDepartureState,
        snapshot.IsPaused, snapshot.LightTaxiOn, snapshot.IsSlewActive,
        snapshot.ParkingBrakeSet, snapshot.AircraftModel,
        snapshot.Registration, snapshot.ZuluTimeSeconds,
        snapshot.LocalTimeSeconds,
        snapshot.GsxCouatlStarted,
        _simDataSource.Simulator,
        _simDataSource.SimulatorVersion);
}
