/*
 * Names of simulator local variables, each prefixed with L:, that report boarding, deboarding and
 * departure state plus a started flag.
 */
namespace DalraBex.Bridge.Providers;

public static class GsxLVars
{
    public const string BoardingState = "L:FSDT_GSX_BOARDING_STATE";
    public const string DeboardingState = "L:FSDT_GSX_DEBOARDING_STATE";
    public const string DepartureState = "L:FSDT_GSX_DEPARTURE_STATE";
    public const string CouatlStarted = "L:FSDT_GSX_COUATL_STARTED";
}
