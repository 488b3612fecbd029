using FSUIPC;
using Microsoft.Extensions.Logging;

namespace DalraBex.Bridge.Providers;

/// <summary>
/// FSUIPC provider. Reads every offset in <see cref="FsuipcOffsets"/> through the FSUIPC client
/// library, converts each from the way FSUIPC holds it into the snapshot's units, and reads the
/// GSX states as LVars by the names in <see cref="GsxLVars"/>.
/// </summary>
internal sealed class FsuipcConnection : ISimDataSource
{
    private const double PoundsToKilograms = 0.45359237;
    private const double FeetPerMetre = 3.280_84;
    private const double MetresPerSecondToKnots = 1.943_844_492_457_4;
    private const double TwoToThe32 = 65536.0 * 65536.0;

    /// <summary>Angles are held as a 32-bit fraction of a full turn.</summary>
    private const double DegreesPerAngleUnit = 360.0 / TwoToThe32;

    private const double GForceUnitsPerG = 625.0;
    private const double FuelTankPercentUnits = 128.0 * 65536.0;

    private const int LightBeaconBit = 1 << 1;
    private const int LightLandingBit = 1 << 2;
    private const int LightTaxiBit = 1 << 3;
    private const int LightStrobeBit = 1 << 4;

    private readonly ILogger<FsuipcConnection> _logger;

    private readonly Offset<short> _onGround = new(FsuipcOffsets.OnGround);
    private readonly Offset<short> _engine1Combustion = new(FsuipcOffsets.Engine1Combustion);
    private readonly Offset<int> _groundSpeed = new(FsuipcOffsets.GroundSpeed);
    private readonly Offset<int> _verticalSpeed = new(FsuipcOffsets.VerticalSpeed);
    private readonly Offset<long> _latitude = new(FsuipcOffsets.Latitude);
    private readonly Offset<long> _longitude = new(FsuipcOffsets.Longitude);
    private readonly Offset<long> _altitude = new(FsuipcOffsets.Altitude);
    private readonly Offset<uint> _trueHeading = new(FsuipcOffsets.TrueHeading);
    private readonly Offset<int> _bankAngle = new(FsuipcOffsets.BankAngle);
    private readonly Offset<byte> _apuGeneratorActive = new(FsuipcOffsets.ApuGeneratorActive);
    private readonly Offset<int> _fuelTotalWeight = new(FsuipcOffsets.FuelTotalWeight);
    private readonly Offset<int> _indicatedAirspeed = new(FsuipcOffsets.IndicatedAirspeed);
    private readonly Offset<int> _pitchAngle = new(FsuipcOffsets.PitchAngle);
    private readonly Offset<int> _gearHandlePosition = new(FsuipcOffsets.GearHandlePosition);
    private readonly Offset<int> _flapHandlePosition = new(FsuipcOffsets.FlapHandlePosition);
    private readonly Offset<int> _autopilotMaster = new(FsuipcOffsets.AutopilotMaster);
    private readonly Offset<ushort> _lightStates = new(FsuipcOffsets.LightStates);
    private readonly Offset<int> _spoilerPosition = new(FsuipcOffsets.SpoilerPosition);
    private readonly Offset<short> _gForce = new(FsuipcOffsets.GForce);
    private readonly Offset<byte> _stallWarning = new(FsuipcOffsets.StallWarning);
    private readonly Offset<byte> _overspeedFlag = new(FsuipcOffsets.OverspeedFlag);
    private readonly Offset<int> _fuelLeftTankPercent = new(FsuipcOffsets.FuelLeftTankPercent);
    private readonly Offset<int> _fuelRightTankPercent = new(FsuipcOffsets.FuelRightTankPercent);
    private readonly Offset<short> _crashFlag = new(FsuipcOffsets.CrashFlag);
    private readonly Offset<short> _pauseIndicator = new(FsuipcOffsets.PauseIndicator);
    private readonly Offset<short> _slewMode = new(FsuipcOffsets.SlewMode);
    private readonly Offset<short> _parkingBrake = new(FsuipcOffsets.ParkingBrake);
    private readonly Offset<string> _atcModel = new(FsuipcOffsets.AtcModel, FsuipcOffsets.AtcModelLength);
    private readonly Offset<string> _registration = new(FsuipcOffsets.Registration, FsuipcOffsets.RegistrationLength);
    private readonly Offset<short> _fsVersion = new(FsuipcOffsets.FsVersion);
    private readonly Offset<byte> _localHour = new(FsuipcOffsets.LocalHour);
    private readonly Offset<byte> _localMinute = new(FsuipcOffsets.LocalMinute);
    private readonly Offset<byte> _zuluHour = new(FsuipcOffsets.ZuluHour);
    private readonly Offset<byte> _zuluMinute = new(FsuipcOffsets.ZuluMinute);

    public FsuipcConnection(ILogger<FsuipcConnection> logger)
    {
        _logger = logger;
    }

    public bool IsConnected { get; private set; }

    /// <summary>FSUIPC's number for the simulator it runs in.</summary>
    public string? SimulatorVersion => IsConnected ? _fsVersion.Value.ToString() : null;

    public ValueTask<bool> TryConnectAsync(CancellationToken cancellationToken)
    {
        if (IsConnected)
        {
            return ValueTask.FromResult(true);
        }

        try
        {
            FSUIPCConnection.Open();
            FSUIPCConnection.Process();
            IsConnected = true;
        }
        catch (Exception ex)
        {
            _logger.LogInformation("FSUIPC connection attempt failed; the simulator is probably not running ({Message}).", ex.Message);
            CloseConnection();
        }

        return ValueTask.FromResult(IsConnected);
    }

    public Task<SimSnapshot?> TryReadSnapshotAsync(CancellationToken cancellationToken)
    {
        if (!IsConnected)
        {
            return Task.FromResult<SimSnapshot?>(null);
        }

        try
        {
            FSUIPCConnection.Process();
            return Task.FromResult<SimSnapshot?>(ToSnapshot());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "FSUIPC read failed, marking disconnected.");
            IsConnected = false;
            return Task.FromResult<SimSnapshot?>(null);
        }
    }

    private SimSnapshot ToSnapshot()
    {
        int lights = _lightStates.Value;

        return new SimSnapshot(
            OnGround: _onGround.Value != 0,
            Engine1Combustion: _engine1Combustion.Value != 0,
            GroundSpeed: _groundSpeed.Value / 65536.0 * MetresPerSecondToKnots,
            VerticalSpeed: _verticalSpeed.Value / 256.0 * FeetPerMetre * 60,
            Latitude: _latitude.Value * 90.0 / (10001750.0 * TwoToThe32),
            Longitude: _longitude.Value * 360.0 / (TwoToThe32 * TwoToThe32),
            AltitudeFeet: _altitude.Value / TwoToThe32 * FeetPerMetre,
            HeadingTrue: _trueHeading.Value * DegreesPerAngleUnit,
            BankLeftPositive: _bankAngle.Value * DegreesPerAngleUnit,
            ApuGeneratorSwitch: _apuGeneratorActive.Value != 0,
            FuelTotalKg: _fuelTotalWeight.Value * PoundsToKilograms,
            AirspeedIndicatedKnots: _indicatedAirspeed.Value / 128.0,
            PitchDegrees: _pitchAngle.Value * DegreesPerAngleUnit,
            GearHandleDown: _gearHandlePosition.Value != 0,
            FlapsHandleDeployed: _flapHandlePosition.Value > 0,
            AutopilotMaster: _autopilotMaster.Value != 0,
            LightLandingOn: (lights & LightLandingBit) != 0,
            LightStrobeOn: (lights & LightStrobeBit) != 0,
            LightBeaconOn: (lights & LightBeaconBit) != 0,
            SpoilersArmed: _spoilerPosition.Value > 0,
            GForceRaw: _gForce.Value / GForceUnitsPerG,
            StallWarning: _stallWarning.Value != 0,
            OverspeedWarning: _overspeedFlag.Value != 0,
            FuelLeftLevel: _fuelLeftTankPercent.Value / FuelTankPercentUnits,
            FuelRightLevel: _fuelRightTankPercent.Value / FuelTankPercentUnits,
            CrashFlag: _crashFlag.Value != 0,
            GsxBoardingState: FSUIPCConnection.ReadLVar(GsxLVars.BoardingState),
            GsxDeboardingState: FSUIPCConnection.ReadLVar(GsxLVars.DeboardingState),
            GsxDepartureState: FSUIPCConnection.ReadLVar(GsxLVars.DepartureState),
            IsPaused: _pauseIndicator.Value != 0,
            LightTaxiOn: (lights & LightTaxiBit) != 0,
            IsSlewActive: _slewMode.Value != 0,
            ParkingBrakeSet: _parkingBrake.Value != 0,
            AircraftModel: TextOrNull(_atcModel.Value),
            Registration: TextOrNull(_registration.Value),
            ZuluTimeSeconds: _zuluHour.Value * 3600 + _zuluMinute.Value * 60,
            LocalTimeSeconds: _localHour.Value * 3600 + _localMinute.Value * 60,
            GsxCouatlStarted: FSUIPCConnection.ReadLVar(GsxLVars.CouatlStarted));
    }

    private static string? TextOrNull(string text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.TrimEnd('\0', ' ');

    public ValueTask DisconnectAsync(CancellationToken cancellationToken)
    {
        CloseConnection();
        IsConnected = false;
        return ValueTask.CompletedTask;
    }

    private void CloseConnection()
    {
        try
        {
            FSUIPCConnection.Close();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "FSUIPC disconnect cleanup exception.");
        }
    }

    public bool TryWriteLVar(string name, double value)
    {
        if (!IsConnected)
        {
            return false;
        }

        try
        {
            FSUIPCConnection.WriteLVar(name, value);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write LVar {Name}.", name);
            return false;
        }
    }
}
