namespace DalraBex.Bridge.Contracts;

public sealed record BridgeMessage(string Type, object Payload)
{
    public static BridgeMessage CreateBridgeError(string message, DateTime occurredAtUtc) =>
        new("bridgeError", new BridgeErrorPayload(message, occurredAtUtc));

    public static BridgeMessage CreateConnectionChanged(bool connected) =>
        new("connectionChanged", new ConnectionChangedPayload(connected));

    public static BridgeMessage CreateWriteLVarResult(WriteLVarResultPayload result) =>
        new("writeLVarResult", result);

    public static BridgeMessage CreateSimStateUpdated(SimStatePayload simState) =>
        new("simStateUpdated", simState);
}
