using System.Linq;
using System.Text.Json;

namespace DalraBex.Bridge.Providers.XPlane;

/// <summary>
/// Deserialises one XPPluginLink UDP datagram into a provider-agnostic <see cref="SimSnapshot"/>.
/// Unlike FSUIPC, the plugin reports most values in SI units; this is where they are converted
/// to the operational vocabulary (knots, feet) the rest of the bridge understands.
/// </summary>
internal static class XPlanePluginFrameParser
{
    /// <summary>
    /// Example: 100 m/s × 1.9438 ≈ 194.4 kt.
    /// </summary>
    private const double MetresPerSecondToKnots = 1.943_844_492_457_4;
    /// <summary>
    /// Example: 1000 m × 3.28084 ≈ 3280.8 ft.
    /// </summary>
    private const double FeetPerMetre = 3.280_84;

    /// <summary>
    /// The lever is a deflection ratio (0 = released … 1 = fully set); the snapshot exposes a
    /// boolean, so set is considered anything past the midpoint — comfortably beyond noise.
    /// </summary>
    private const double ParkingBrakeSetRatio = 0.5;

    /// <summary>
    /// The camelCase policy lets JSON names such as "groundSpeedMs" bind to the PascalCase
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static SimSnapshot? TryParseSnapshot(ReadOnlySpan<byte> datagram)
    {
        XPlanePluginFrame? frame = TryDeserializeFrame(datagram);
        // Null covers a malformed datagram and also a datagram holding the JSON literal null.
        return frame is null ? null : ToSnapshot(frame);
    }

    private static XPlanePluginFrame? TryDeserializeFrame(ReadOnlySpan<byte> datagram)
    {
        try
        {
            // Only JsonException is caught. Any other exception reaches the caller.
            return JsonSerializer.Deserialize<XPlanePluginFrame>(datagram, SerializerOptions);
        }
        catch (JsonException)
        {
            // A malformed datagram is discarded.
            return null;
        }
    }

    private static SimSnapshot ToSnapshot(XPlanePluginFrame frame)
    {
        (double firstTankLevel, double lastTankLevel) = OutermostTankFuelFractions(frame);

        // Roll and pitch are negated; for example, a roll of 10 becomes a bank of −10. Vertical
        // speed and total fuel are passed through unconverted.
        return new SimSnapshot(
            OnGround: frame.OnGround != 0,
            Engine1Combustion: frame.Engine1Running != 0,
            GroundSpeed: frame.GroundSpeedMs * MetresPerSecondToKnots,
            VerticalSpeed: frame.VerticalSpeedFpm,
            Latitude: frame.Latitude,
            Longitude: frame.Longitude,
            AltitudeFeet: frame.ElevationM * FeetPerMetre,
            HeadingTrue: frame.HeadingTrue,
            BankLeftPositive: -frame.Roll,
            ApuGeneratorSwitch: frame.ApuRunning != 0,
            FuelTotalKg: frame.FuelTotalKg,
            AirspeedIndicatedKnots: frame.IndicatedAirspeedKts,
            PitchDegrees: -frame.Pitch,
            GearHandleDown: frame.GearHandleDown != 0,
            FlapsHandleDeployed: frame.FlapHandleRatio > 0,
            AutopilotMaster: frame.AutopilotServosOn != 0,
            LightLandingOn: frame.LandingLightsOn != 0,
            LightStrobeOn: frame.StrobeLightsOn != 0,
            LightBeaconOn: frame.BeaconOn != 0,
            SpoilersArmed: frame.SpeedbrakeRatio > 0,
            GForceRaw: frame.GNormal,
            StallWarning: frame.StallWarning != 0,
            OverspeedWarning: frame.OverVne != 0,
            FuelLeftLevel: firstTankLevel,
            FuelRightLevel: lastTankLevel,
            CrashFlag: frame.HasCrashed != 0,
            IsPaused: frame.Paused != 0,
            LightTaxiOn: frame.TaxiLightOn != 0,
            ParkingBrakeSet: frame.ParkingBrakeRatio >= ParkingBrakeSetRatio,
            AircraftModel: string.IsNullOrEmpty(frame.AircraftIcao) ? null : frame.AircraftIcao,
            Registration: string.IsNullOrEmpty(frame.Registration) ? null : frame.Registration,
            ZuluTimeSeconds: frame.SimZuluTimeSec,
            LocalTimeSeconds: frame.SimLocalTimeSec);
    }

    /// <summary>
    /// Full fractions (0..1) of the first and the last fitted fuel tank, standing in for
    /// <see cref="SimSnapshot.FuelLeftLevel"/> and <see cref="SimSnapshot.FuelRightLevel"/>.
    /// A tank counts as fitted when its share of the total fuel capacity is above zero.
    /// Returns (0, 0) when no tank is fitted.
    /// </summary>
    private static (double FirstTankLevel, double LastTankLevel) OutermostTankFuelFractions(XPlanePluginFrame frame)
    {
        // Missing arrays are treated as empty, which yields (0, 0).
        double[] tankKilograms = frame.FuelTankKg ?? [];
        double[] capacityRatios = frame.FuelTankCapacityRatios ?? [];

        // Only called for fitted tanks, so the divisor is positive. The result is not clamped to
        // 0..1.
        double TankFullFraction(int tankIndex) =>
            tankKilograms[tankIndex] / (capacityRatios[tankIndex] * frame.FuelCapacityKg);
        bool TankIsFitted(int tankIndex) =>
            capacityRatios[tankIndex] * frame.FuelCapacityKg > 0;
        // Tanks past the shorter array are ignored. With a single fitted tank, both levels come
        // from that tank.
        List<int> fittedTanks = [.. Enumerable.Range(0, Math.Min(tankKilograms.Length, capacityRatios.Length)).Where(TankIsFitted)];
        return fittedTanks.Count == 0
            ? (0d, 0d)
            : (TankFullFraction(fittedTanks[0]), TankFullFraction(fittedTanks[^1]));
    }
}
