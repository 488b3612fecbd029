/*
 * String constants naming each bridge message type, such as connection changes, state updates,
 * variable writes with their results, and errors.
 */
namespace DalraBex.Bridge.Contracts;

public static class BridgeMessageType
{
    public const string ConnectionChanged = "connectionChanged";
    public const string SimStateUpdated = "simStateUpdated";
    public const string WriteLVar = "writeLVar";
    public const string WriteLVarResult = "writeLVarResult";
    public const string BridgeError = "bridgeError";
}
