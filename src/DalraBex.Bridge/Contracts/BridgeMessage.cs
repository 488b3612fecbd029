/*
 * Pairs a type tag with a payload object; each factory picks the BridgeMessageType constant for
 * the payload it wraps, keeping tag and payload consistent.
 */
namespace DalraBex.Bridge.Contracts;

public sealed record BridgeMessage(string Type, object Payload)
{
    public static BridgeMessage CreateBridgeError(string message, DateTime occurredAtUtc) =>
        new(BridgeMessageType.BridgeError, new BridgeErrorPayload(message, occurredAtUtc));

    public static BridgeMessage CreateConnectionChanged(bool connected) =>
        new(BridgeMessageType.ConnectionChanged, new ConnectionChangedPayload(connected));

    /// <summary>
    /// Takes a ready payload as is, unlike the error and connection factories, which build theirs.
    /// </summary>
    public static BridgeMessage CreateWriteLVarResult(WriteLVarResultPayload result) =>
        new(BridgeMessageType.WriteLVarResult, result);

    public static BridgeMessage CreateSimStateUpdated(SimStatePayload simState) =>
        new(BridgeMessageType.SimStateUpdated, simState);
}
