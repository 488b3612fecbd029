namespace DalraBex.Bridge.Providers.SimConnect;

/// <summary>
/// One message lifted off the native SimConnect queue, copied out while the native buffer is
/// alive so the simconnect.dll seam can be replaced by a different native layer later.
/// </summary>
/// <param name="Text">
/// For <see cref="SimConnectDispatchKind.ObjectData"/> on a string-valued definition, the returned
/// string — e.g. the ATC MODEL value.
/// </param>
internal sealed record SimConnectDispatchMessage(
    SimConnectDispatchKind Kind,
    uint RequestId = 0,
    double[]? Values = null,
    uint EventId = 0,
    uint EventData = 0,
    uint ExceptionCode = 0,
    uint ExceptionParameterIndex = 0,
    string? Text = null);
