/*
 * Holds one snapshot of state values as an immutable positional record; it has no behavior beyond
 * what the compiler generates for records.
 */
namespace DalraBex.Bridge.Contracts;

/// <summary>
/// Parameters after IsCrashed are optional and default to null or false, so callers may leave them
/// out. Positional construction and deconstruction depend on parameter order, so reordering
/// parameters changes what existing calls bind to. Instances compare by value and change only
/// through with-expression copies.
/// </summary>
public sealed record SimStatePayload(
    bool Connected, DateTime SimTimeUtc, bool OnGround, bool Engine1Running,
    double GroundSpeedKts, double VerticalSpeedFpm, double LatitudeDeg,
    double LongitudeDeg, double AltitudeFt, double HeadingDeg, double BankAngleDeg,
    bool ApuRunning, double FuelTotalWeightKg, double IndicatedAirspeedKts,
    double PitchAngleDeg, bool GearHandleDown, bool FlapsDeployed,
    bool AutopilotEngaged, bool LandingLightsOn, bool StrobesOn,
    bool BeaconOn, bool SpoilersDeployed, double GForce,
    bool StallWarningActive, bool OverspeedActive,
    double FuelLeftPercent, double FuelRightPercent, bool IsCrashed,
    double? GsxBoardingState = null, double? GsxDeboardingState = null,
    double? GsxDepartureState = null,
    bool IsPaused = false, bool TaxiLightsOn = false, bool IsSlewing = false,
    bool ParkingBrakeSet = false, string? AircraftModel = null,
    string? Registration = null, double? SimZuluTimeSeconds = null,
    double? SimLocalTimeSeconds = null,
    double? GsxCouatlStarted = null,
    string? Simulator = null,
    string? SimulatorVersion = null);
