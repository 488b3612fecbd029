/*
 * Internal seam over a native SimConnect session: open it, register data definitions under numeric
 * IDs, request or set data through those IDs, subscribe to system events, and poll dispatched
 * messages.
 */
namespace DalraBex.Bridge.Providers.SimConnect;

internal interface ISimConnectNative
{
    bool TryOpen(string applicationName);
    void Close();
    void AddToDataDefinition(uint definitionId, string simVarName, string unitsName);
    void AddStringToDataDefinition(uint definitionId, string simVarName);
    void RequestDataOnSimObject(uint requestId, uint definitionId);
    void SubscribeToSystemEvent(uint eventId, string systemEventName);
    void SetDataOnSimObject(uint definitionId, double[] values);
    bool TryGetNextDispatch(out SimConnectDispatchMessage message);
}
