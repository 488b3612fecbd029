/*
 * Connects to the simulator through the ISimConnectNative seam and turns its queued replies into
 * SimSnapshot values. TryConnectAsync opens the native connection, clears per-session state,
 * registers one numeric and two string data definitions, subscribes to Pause_EX1, then polls until
 * a first numeric reply arrives or the timeout passes. Reads and LVar writes do nothing until that
 * handshake has set IsConnected. The cached snapshot values, model, registration and pause flag
 * change only through ResetConnectionState and DrainDispatchQueue. Each read requests all three
 * objects and drains the queue without waiting, so the result can come from replies to earlier
 * requests.
 */
using Microsoft.Extensions.Logging;

namespace DalraBex.Bridge.Providers.SimConnect;

/// <summary>
/// SimConnect provider. The numeric flight fields and the aircraft model/registration
/// strings arrive as requested objects; <c>Pause_EX1</c> reports pause transitions
/// asynchronously. Writable LVars are registered as their own data definitions on demand.
/// </summary>
internal sealed class SimConnectDataSource : ISimDataSource
{
    private const string ApplicationName = "DalraBex.Bridge";

    /// <summary>The data definition holding the numeric flight fields.</summary>
    private const uint SimSnapshotDefinitionId = 1;
    /// <summary>
    /// Each request id equals its definition id, and DrainDispatchQueue routes ObjectData replies
    /// by request id, so the three request ids must stay distinct.
    /// </summary>
    private const uint SimSnapshotRequestId = 1;
    private const uint AircraftModelDefinitionId = 2;
    private const uint AircraftModelRequestId = 2;
    private const uint RegistrationDefinitionId = 3;
    private const uint RegistrationRequestId = 3;
    /// <summary>
    /// Client-chosen id for the Pause_EX1 subscription; DrainDispatchQueue matches SystemEvent
    /// messages against it.
    /// </summary>
    private const uint PauseEx1EventId = 1;
    /// <summary>
    /// Only the low three bits of the event data count: 0x4 &amp; 0x7 = 0x4 reads as paused, while
    /// 0x8 &amp; 0x7 = 0 reads as running.
    /// </summary>
    private const uint PlayerPauseFlags = 0x7;

    /// <summary>Writable-LVar definition ids start above the snapshot and string definitions.</summary>
    private const uint FirstWritableLVarDefinitionId = 1000;

    /// <summary>The data definition reports fuel quantities in pounds; convert to kilograms.</summary>
    private const double PoundsToKilograms = 0.45359237;

    /// <summary>Number of numeric fields a snapshot reply must carry.</summary>
    private const int FlightFieldCount = 33;

    /// <summary>
    /// Gap between queue drains while waiting for the first reply; with the default 2 s timeout
    /// that is at most about 100 polls.
    /// </summary>
    private static readonly TimeSpan FirstSnapshotPollInterval = TimeSpan.FromMilliseconds(20);

    private readonly ISimConnectNative _native;
    private readonly ILogger<SimConnectDataSource> _logger;
    private readonly TimeSpan _firstSnapshotTimeout;
    /// <summary>
    /// Last accepted numeric reply; it stays null until a reply carries at least FlightFieldCount
    /// values, and the handshake waits on it becoming non-null.
    /// </summary>
    private double[]? _latestSnapshotValues;
    private bool _isPaused;
    private string? _aircraftModel;
    private string? _registration;

    /// <summary>LVar name → data definition id for writable variables.</summary>
    private readonly Dictionary<string, uint> _writableLVarDefinitionIds = new();
    /// <summary>
    /// Next id to hand out, advanced once for every newly registered LVar name.
    /// </summary>
    private uint _nextWritableLVarDefinitionId = FirstWritableLVarDefinitionId;

    public SimConnectDataSource(
        ISimConnectNative native,
        ILogger<SimConnectDataSource> logger,
        TimeSpan? firstSnapshotTimeout = null)
    {
        _native = native;
        _logger = logger;
        // A null timeout falls back to 2 seconds.
        _firstSnapshotTimeout = firstSnapshotTimeout ?? TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// Becomes true only once the handshake has seen a first reply. DisconnectAsync, a failed read
    /// or a QUIT seen during a read set it back to false.
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// <c>Open</c> can succeed before the simulator is in a flight. The overlay must not
    /// claim the simulator until the first requested data object actually arrives, so
    /// this registers the definition, subscribes, then waits briefly for a first reply and only
    /// then commits to <see cref="ISimDataSource.IsConnected"/>.
    /// </summary>
    public async ValueTask<bool> TryConnectAsync(CancellationToken cancellationToken)
    {
        // An already connected source returns at once, without reopening or registering again.
        if (IsConnected)
        {
            return true;
        }

        if (!TryOpenNativeConnection())
        {
            return false;
        }

        // State is cleared before the first request so that values left over from a previous
        // session cannot satisfy the first-snapshot wait.
        ResetConnectionState();
        RegisterSimSnapshotDataDefinition();
        _native.SubscribeToSystemEvent(PauseEx1EventId, "Pause_EX1");

        try
        {
            if (await WaitForFirstSnapshotAsync(cancellationToken))
            {
                IsConnected = true;
                return true;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures other than cancellation are logged and fall through to the false return.
            // Cancellation propagates to the caller, but the finally block still runs.
            _logger.LogWarning(ex, "SimConnect first data request failed.");
        }
        finally
        {
            // Closes the native handle on every path that did not commit: timeout, QUIT, a thrown
            // exception or cancellation.
            if (!IsConnected)
            {
                CloseNativeConnection();
            }
        }

        // Also reached after QUIT or a logged exception, not only after a timeout.
        _logger.LogInformation(
            "SimConnect opened but sent no aircraft data within {Timeout}; the simulator is probably not in a flight yet.",
            _firstSnapshotTimeout);
        return false;
    }

    /// <summary>
    /// Fresh per-session state. Writable-LVar definitions are registered again on each
    /// connection, so their ids start over.
    /// </summary>
    private void ResetConnectionState()
    {
        _writableLVarDefinitionIds.Clear();
        _nextWritableLVarDefinitionId = FirstWritableLVarDefinitionId;
        _latestSnapshotValues = null;
        _isPaused = false;
        _aircraftModel = null;
        _registration = null;
    }

    private async Task<bool> WaitForFirstSnapshotAsync(CancellationToken cancellationToken)
    {
        // The deadline is fixed before the request, so the wait never exceeds the timeout by more
        // than one poll interval.
        var deadline = DateTimeOffset.UtcNow + _firstSnapshotTimeout;
        // Only the numeric object is requested here, so the model and registration stay null until
        // the first TryReadSnapshotAsync.
        _native.RequestDataOnSimObject(SimSnapshotRequestId, SimSnapshotDefinitionId);

        while (true)
        {
            if (!DrainDispatchQueue())
            {
                return false; // QUIT during the handshake — that is a refused connection
            }

            if (_latestSnapshotValues is not null)
            {
                return true;
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                return false;
            }

            // Task.Delay throws OperationCanceledException on cancellation, which the catch filter
            // in TryConnectAsync lets through.
            await Task.Delay(FirstSnapshotPollInterval, cancellationToken);
        }
    }

    private bool TryOpenNativeConnection()
    {
        try
        {
            // A false result from TryOpen leaves all state untouched.
            return _native.TryOpen(ApplicationName);
        }
        catch (DllNotFoundException ex)
        {
            // A missing DLL is logged at information level, while other open failures are logged
            // as warnings.
            _logger.LogInformation(
                "SimConnect.dll is not next to the bridge; the SimConnect data source is unavailable ({Message}).",
                ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SimConnect connection attempt failed.");
            return false;
        }
    }

    private void RegisterSimSnapshotDataDefinition()
    {
        // MapToSnapshot reads values[(int)field], so each field's position in Ordered must equal
        // its SimConnectField value.
        foreach (var fieldDefinition in SimConnectFieldDefinitions.Ordered)
        {
            _native.AddToDataDefinition(SimSnapshotDefinitionId, fieldDefinition.SimVarName, fieldDefinition.UnitsName);
        }

        // The strings use their own definition ids, so their replies arrive as separate ObjectData
        // messages carrying Text.
        _native.AddStringToDataDefinition(AircraftModelDefinitionId, "ATC MODEL");
        _native.AddStringToDataDefinition(RegistrationDefinitionId, "ATC ID");
    }

    public Task<SimSnapshot?> TryReadSnapshotAsync(CancellationToken cancellationToken)
    {
        // Without a handshake, returns null and makes no native calls.
        if (!IsConnected)
        {
            return Task.FromResult<SimSnapshot?>(null);
        }

        try
        {
            // All three objects are requested on every read. Their replies may not be queued yet,
            // so the drain below can return values cached from earlier requests.
            _native.RequestDataOnSimObject(SimSnapshotRequestId, SimSnapshotDefinitionId);
            _native.RequestDataOnSimObject(AircraftModelRequestId, AircraftModelDefinitionId);
            _native.RequestDataOnSimObject(RegistrationRequestId, RegistrationDefinitionId);

            // A QUIT ends the session: the source reports disconnected and returns null without
            // closing the native connection.
            if (!DrainDispatchQueue())
            {
                IsConnected = false;
                return Task.FromResult<SimSnapshot?>(null);
            }

            // Null until a valid numeric reply has been cached. Otherwise a new SimSnapshot is
            // built from the cached array.
            return Task.FromResult(_latestSnapshotValues is null ? null : MapToSnapshot(_latestSnapshotValues));
        }
        catch (Exception ex)
        {
            // Any native failure marks the source disconnected rather than retrying.
            _logger.LogWarning(ex, "SimConnect snapshot read failed, marking disconnected.");
            IsConnected = false;
            return Task.FromResult<SimSnapshot?>(null);
        }
    }

    /// <summary>
    /// Reads every queued reply. Returns false when the simulator sent QUIT — the overlay then
    /// disconnects normally instead of waiting for the read-silence watchdog.
    /// </summary>
    private bool DrainDispatchQueue()
    {
        // Handles messages until the native queue reports empty.
        while (_native.TryGetNextDispatch(out var message))
        {
            switch (message.Kind)
            {
                // QUIT returns at once, leaving any later queued messages unprocessed.
                case SimConnectDispatchKind.Quit:
                    return false;
                // Messages with any other kind or request id fall through the switch and are
                // dropped.
                case SimConnectDispatchKind.ObjectData when message.RequestId == SimSnapshotRequestId:
                    RecordSnapshotValues(message.Values);
                    break;
                case SimConnectDispatchKind.ObjectData when message.RequestId == AircraftModelRequestId:
                    // A reply with null Text overwrites an earlier model with null.
                    _aircraftModel = message.Text;
                    break;
                case SimConnectDispatchKind.ObjectData when message.RequestId == RegistrationRequestId:
                    _registration = message.Text;
                    break;
                case SimConnectDispatchKind.SystemEvent when message.EventId == PauseEx1EventId:
                    // Each Pause_EX1 event replaces the pause flag, and MapToSnapshot copies it
                    // into the next snapshot.
                    _isPaused = (message.EventData & PlayerPauseFlags) != 0;
                    break;
                // Rejected requests are only logged; the session stays up.
                case SimConnectDispatchKind.Exception:
                    _logger.LogWarning(
                        "SimConnect rejected a request: exception code {ExceptionCode}, parameter index {ParameterIndex}.",
                        message.ExceptionCode,
                        message.ExceptionParameterIndex);
                    break;
            }
        }

        return true;
    }

    private void RecordSnapshotValues(double[]? values)
    {
        // A short reply is discarded and the previous array is kept. For example, 30 values
        // against 33 logs a warning and changes nothing. Longer arrays are accepted, and their
        // extra entries feed the optional GSX fields.
        if (values is null || values.Length < FlightFieldCount)
        {
            _logger.LogWarning(
                "SimConnect sent {ValueCount} values but {FlightFieldCount} flight fields are required; ignoring the reply.",
                values?.Length ?? 0,
                FlightFieldCount);
            return;
        }

        // The array is stored as received, not copied.
        _latestSnapshotValues = values;
    }

    private SimSnapshot MapToSnapshot(double[] values)
    {
        // ValueOf indexes without a bounds check, relying on RecordSnapshotValues to accept only
        // arrays with at least FlightFieldCount entries. OptionalValueOf checks the length and
        // yields null for fields past the end of the reply.
        double ValueOf(SimConnectField field) => values[(int)field];
        // Any non-zero value, including negatives, reads as true.
        bool FlagOf(SimConnectField field) => ValueOf(field) != 0;
        double? OptionalValueOf(SimConnectField field) =>
            (int)field < values.Length ? values[(int)field] : null;

        // Fuel weight arrives in pounds, so 1000 lb becomes 453.59 kg. The flaps and spoilers
        // flags are true for any value above zero.
        return new SimSnapshot(
            OnGround: FlagOf(SimConnectField.OnGround),
            Engine1Combustion: FlagOf(SimConnectField.Engine1Combustion),
            GroundSpeed: ValueOf(SimConnectField.GroundVelocity),
            VerticalSpeed: ValueOf(SimConnectField.VerticalSpeed),
            Latitude: ValueOf(SimConnectField.Latitude),
            Longitude: ValueOf(SimConnectField.Longitude),
            AltitudeFeet: ValueOf(SimConnectField.Altitude),
            HeadingTrue: ValueOf(SimConnectField.HeadingTrue),
            BankLeftPositive: ValueOf(SimConnectField.Bank),
            ApuGeneratorSwitch: FlagOf(SimConnectField.ApuGeneratorSwitch),
            FuelTotalKg: ValueOf(SimConnectField.FuelTotalQuantityWeight) * PoundsToKilograms,
            AirspeedIndicatedKnots: ValueOf(SimConnectField.AirspeedIndicated),
            PitchDegrees: ValueOf(SimConnectField.Pitch),
            GearHandleDown: FlagOf(SimConnectField.GearHandlePosition),
            FlapsHandleDeployed: ValueOf(SimConnectField.FlapsHandleIndex) > 0,
            AutopilotMaster: FlagOf(SimConnectField.AutopilotMaster),
            LightLandingOn: FlagOf(SimConnectField.LightLanding),
            LightStrobeOn: FlagOf(SimConnectField.LightStrobe),
            LightBeaconOn: FlagOf(SimConnectField.LightBeacon),
            SpoilersArmed: ValueOf(SimConnectField.SpoilersHandlePosition) > 0,
            GForceRaw: ValueOf(SimConnectField.GForce),
            StallWarning: FlagOf(SimConnectField.StallWarning),
            OverspeedWarning: FlagOf(SimConnectField.OverspeedWarning),
            FuelLeftLevel: ComputeFuelPercent(
                ValueOf(SimConnectField.FuelLeftQuantity),
                ValueOf(SimConnectField.FuelLeftCapacity)),
            FuelRightLevel: ComputeFuelPercent(
                ValueOf(SimConnectField.FuelRightQuantity),
                ValueOf(SimConnectField.FuelRightCapacity)),
            CrashFlag: FlagOf(SimConnectField.CrashFlag),
            // GSX fields are optional: when the reply does not carry them they stay null.
            GsxBoardingState: OptionalValueOf(SimConnectField.GsxBoardingState),
            GsxDeboardingState: OptionalValueOf(SimConnectField.GsxDeboardingState),
            GsxDepartureState: OptionalValueOf(SimConnectField.GsxDepartureState),
            IsPaused: _isPaused,
            LightTaxiOn: FlagOf(SimConnectField.LightTaxi),
            IsSlewActive: FlagOf(SimConnectField.IsSlewActive),
            ParkingBrakeSet: FlagOf(SimConnectField.ParkingBrakePosition),
            AircraftModel: _aircraftModel,
            Registration: _registration,
            ZuluTimeSeconds: ValueOf(SimConnectField.ZuluTime),
            LocalTimeSeconds: ValueOf(SimConnectField.LocalTime),
            GsxCouatlStarted: OptionalValueOf(SimConnectField.GsxCouatlStarted));
    }

    /// <summary>
    /// Returns a percentage, so 50 over 200 gives 25. A capacity of zero or below yields 0 instead
    /// of dividing.
    /// </summary>
    private static double ComputeFuelPercent(double quantity, double capacity) =>
        capacity > 0 ? quantity / capacity * 100.0 : 0;

    public ValueTask DisconnectAsync(CancellationToken cancellationToken)
    {
        // The flag is cleared even when Close throws, because CloseNativeConnection swallows the
        // failure.
        CloseNativeConnection();
        IsConnected = false;
        return ValueTask.CompletedTask;
    }

    private void CloseNativeConnection()
    {
        try
        {
            // Close failures are logged at debug level and never reach the caller.
            _native.Close();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "SimConnect disconnect cleanup exception.");
        }
    }

    /// <summary>
    /// Returns false before the handshake or when registration or the write throws. Otherwise
    /// returns true once the value has been handed to the native layer.
    /// </summary>
    public bool TryWriteLVar(string name, double value)
    {
        if (!IsConnected)
        {
            return false;
        }

        try
        {
            var definitionId = GetOrCreateWritableLVarDefinitionId(name);
            // A one-element array matches the single "number" field registered for this
            // definition.
            _native.SetDataOnSimObject(definitionId, [value]);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write LVar {Name}.", name);
            return false;
        }
    }

    private uint GetOrCreateWritableLVarDefinitionId(string name)
    {
        if (_writableLVarDefinitionIds.TryGetValue(name, out var definitionId))
        {
            return definitionId;
        }

        // Ids count up from 1000, so the first name gets 1000 and the second 1001. The counter
        // advances before AddToDataDefinition, so if that call throws, the id is spent and the
        // name is left unmapped; the next write tries again with a fresh id.
        definitionId = _nextWritableLVarDefinitionId++;
        _native.AddToDataDefinition(definitionId, name, "number");
        _writableLVarDefinitionIds[name] = definitionId;
        return definitionId;
    }
}
