/*
 * Classifies dispatched SimConnect messages; Other, the first member, is the default value.
 */
namespace DalraBex.Bridge.Providers.SimConnect;

internal enum SimConnectDispatchKind
{
    Other,
    ObjectData,
    SystemEvent,
    Exception,
    Quit
}
