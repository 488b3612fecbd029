/*
 * Lists the selectable simulator data sources; Automatic is zero, the default value.
 */
namespace DalraBex.Bridge.Contracts;

public enum BridgeDataSourceKind
{
    Automatic = 0,
    SimConnect,
    Fsuipc,
    XPlane
}
