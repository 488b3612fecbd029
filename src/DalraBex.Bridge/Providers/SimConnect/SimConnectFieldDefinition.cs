/*
 * Pairs a SimConnectField with the simulation variable name and units used to register it.
 */
namespace DalraBex.Bridge.Providers.SimConnect;

internal sealed record SimConnectFieldDefinition(
    SimConnectField Field,
    string SimVarName,
    string UnitsName);
