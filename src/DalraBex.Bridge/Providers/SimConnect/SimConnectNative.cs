/*
 * Wraps the native SimConnect C API behind ISimConnectNative through P/Invoke, holding one
 * connection handle that TryOpen sets and Close clears. Data definitions are built datum by datum,
 * then requested once for the user object or written from a double array. Callers poll
 * TryGetNextDispatch, which reads the common receive header, picks a struct by its ID and turns it
 * into a SimConnectDispatchMessage. Definitions registered as strings are remembered so their data
 * comes back as text. TryOpen must succeed first, since every other call passes the stored handle.
 */
using System.Runtime.InteropServices;

namespace DalraBex.Bridge.Providers.SimConnect;

internal sealed class SimConnectNative : ISimConnectNative
{
    /// <summary>
    /// Native constants passed to SimConnect or matched against it; the RECV_ID values are compared
    /// with the header's dwID in TryGetNextDispatch.
    /// </summary>
    private const int SUCCEEDED = 0;
    private const uint SIMCONNECT_OBJECT_ID_USER = 0;
    private const uint SIMCONNECT_UNUSED = 0xFFFFFFFF;
    private const int SIMCONNECT_DATATYPE_FLOAT64 = 4;
    private const int SIMCONNECT_DATATYPE_STRING32 = 6;
    private const int SIMCONNECT_PERIOD_ONCE = 1;
    private const uint SIMCONNECT_RECV_ID_EXCEPTION = 1;
    private const uint SIMCONNECT_RECV_ID_QUIT = 3;
    private const uint SIMCONNECT_RECV_ID_EVENT = 4;
    private const uint SIMCONNECT_RECV_ID_SIMOBJECT_DATA = 8;

    /// <summary>
    /// Zero while closed; set only by a successful TryOpen and reset by Close.
    /// </summary>
    private nint _handle;
    /// <summary>
    /// Definition IDs added through AddStringToDataDefinition; ReadObjectDataMessage checks this
    /// set to decode a payload as text rather than doubles.
    /// </summary>
    private readonly HashSet<uint> _stringDefinitionIds = [];

    public bool TryOpen(string applicationName)
    {
        int hr = SimConnect_Open(out nint handle, applicationName, IntPtr.Zero, 0, IntPtr.Zero, 0);
        if (hr != SUCCEEDED)
        {
            // The stored handle is left as it was when opening fails.
            return false;
        }

        _handle = handle;
        return true;
    }

    public void Close()
    {
        if (_handle == IntPtr.Zero)
        {
            return;
        }

        SimConnect_Close(_handle);
        // Resetting to zero makes a second Close return early.
        _handle = IntPtr.Zero;
    }

    public void AddToDataDefinition(uint definitionId, string simVarName, string unitsName)
    {
        // Each datum is a 64-bit float, so ReadObjectDataMessage reads returned data as eight-byte
        // doubles.
        SimConnect_AddToDataDefinition(_handle, definitionId, simVarName, unitsName, SIMCONNECT_DATATYPE_FLOAT64, 0, SIMCONNECT_UNUSED);
    }

    public void AddStringToDataDefinition(uint definitionId, string simVarName)
    {
        // String datums take no units, so none is passed.
        SimConnect_AddToDataDefinition(_handle, definitionId, simVarName, null!, SIMCONNECT_DATATYPE_STRING32, 0, SIMCONNECT_UNUSED);
        // Once a definition gets a string datum, all of its returned data is decoded as text.
        _stringDefinitionIds.Add(definitionId);
    }

    public void RequestDataOnSimObject(uint requestId, uint definitionId)
    {
        // Asks for one reply about the user object; it arrives later through TryGetNextDispatch as
        // ObjectData carrying this request ID.
        int hr = SimConnect_RequestDataOnSimObject(_handle, requestId, definitionId, SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD_ONCE, 0, 0, 0, 0);
        // Throws for a failure HRESULT; zero passes through.
        Marshal.ThrowExceptionForHR(hr);
    }

    public void SubscribeToSystemEvent(uint eventId, string systemEventName)
    {
        SimConnect_SubscribeToSystemEvent(_handle, eventId, systemEventName);
    }

    public void SetDataOnSimObject(uint definitionId, double[] values)
    {
        // Example: three values need 24 bytes of unmanaged memory, and that same byte count is
        // passed as the unit size.
        IntPtr dataPointer = Marshal.AllocHGlobal(values.Length * sizeof(double));
        try
        {
            Marshal.Copy(values, 0, dataPointer, values.Length);
            SimConnect_SetDataOnSimObject(_handle, definitionId, SIMCONNECT_OBJECT_ID_USER, 0, 0, (uint)(values.Length * sizeof(double)), dataPointer);
        }
        finally
        {
            // Freed in finally so the buffer is released even if the native call throws.
            Marshal.FreeHGlobal(dataPointer);
        }
    }

    public bool TryGetNextDispatch(out SimConnectDispatchMessage message)
    {
        // Preset so the out parameter has a value on the false path.
        message = new SimConnectDispatchMessage(SimConnectDispatchKind.Other, 0);

        int hr = SimConnect_GetNextDispatch(_handle, out nint dispatchDataPointer, out _);
        // False means nothing was read: either the call failed or no data pointer came back.
        if (hr != SUCCEEDED || dispatchDataPointer == IntPtr.Zero)
        {
            return false;
        }

        // Only the common header is read first; its dwID decides which larger struct the same
        // pointer is read as next.
        var recv = Marshal.PtrToStructure<SIMCONNECT_RECV>(dispatchDataPointer);

        message = recv.dwID switch
        {
            SIMCONNECT_RECV_ID_QUIT => new SimConnectDispatchMessage(SimConnectDispatchKind.Quit, 0),
            SIMCONNECT_RECV_ID_EXCEPTION => ReadExceptionMessage(dispatchDataPointer),
            SIMCONNECT_RECV_ID_EVENT => ReadEventMessage(dispatchDataPointer),
            SIMCONNECT_RECV_ID_SIMOBJECT_DATA => ReadObjectDataMessage(dispatchDataPointer),
            _ => new SimConnectDispatchMessage(SimConnectDispatchKind.Other, 0),
        };

        // Unknown IDs still return true as Other, so a message that was taken is told apart from
        // none at all.
        return true;
    }

    private static SimConnectDispatchMessage ReadEventMessage(IntPtr dispatchDataPointer)
    {
        var recvEvent = Marshal.PtrToStructure<SIMCONNECT_RECV_EVENT>(dispatchDataPointer);
        // Events carry no request ID, so zero is used; the event's data word is passed along
        // unchanged.
        return new SimConnectDispatchMessage(SimConnectDispatchKind.SystemEvent, 0, EventId: recvEvent.uEventID, EventData: recvEvent.dwData);
    }

    private static SimConnectDispatchMessage ReadExceptionMessage(IntPtr dispatchDataPointer)
    {
        // dwSendID is read but not passed on; only the exception code and the parameter index are
        // kept.
        var exception = Marshal.PtrToStructure<SIMCONNECT_RECV_EXCEPTION>(dispatchDataPointer);
        return new SimConnectDispatchMessage(
            SimConnectDispatchKind.Exception,
            0,
            ExceptionCode: exception.dwException,
            ExceptionParameterIndex: exception.dwIndex);
    }

    private SimConnectDispatchMessage ReadObjectDataMessage(IntPtr dispatchDataPointer)
    {
        var recvData = Marshal.PtrToStructure<SIMCONNECT_RECV_SIMOBJECT_DATA>(dispatchDataPointer);
        // The struct stops before the data, so its size, ten uints or 40 bytes, is the offset
        // where values begin.
        int headerSize = Marshal.SizeOf<SIMCONNECT_RECV_SIMOBJECT_DATA>();

        if (_stringDefinitionIds.Contains(recvData.dwDefineID))
        {
            // Reads ANSI characters from just after the header up to the first null.
            string? text = Marshal.PtrToStringAnsi(IntPtr.Add(dispatchDataPointer, headerSize));
            return new SimConnectDispatchMessage(
                SimConnectDispatchKind.ObjectData,
                RequestId: recvData.dwRequestID,
                Values: null,
                Text: text);
        }

        // dwDefineCount doubles follow the header; for a count of 3 they sit at offsets 40, 48 and
        // 56.
        var values = new double[recvData.dwDefineCount];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = Marshal.PtrToStructure<double>(IntPtr.Add(dispatchDataPointer, headerSize + i * sizeof(double)));
        }

        return new SimConnectDispatchMessage(SimConnectDispatchKind.ObjectData, RequestId: recvData.dwRequestID, Values: values);
    }

    [DllImport("SimConnect.dll", CharSet = CharSet.Ansi)]
    private static extern int SimConnect_Open(
        out nint simConnectHandle,
        string applicationName,
        nint windowHandle,
        uint userEventWin32,
        nint eventHandle,
        uint configIndex);

    [DllImport("SimConnect.dll")]
    private static extern int SimConnect_Close(nint simConnectHandle);

    [DllImport("SimConnect.dll", CharSet = CharSet.Ansi)]
    private static extern int SimConnect_AddToDataDefinition(
        nint simConnectHandle,
        uint definitionId,
        string datumName,
        string unitsName,
        int datumType,
        float epsilon,
        uint datumId);

    [DllImport("SimConnect.dll")]
    private static extern int SimConnect_RequestDataOnSimObject(
        nint simConnectHandle,
        uint requestId,
        uint definitionId,
        uint objectId,
        int period,
        uint flags,
        uint origin,
        uint interval,
        uint limit);

    [DllImport("SimConnect.dll")]
    private static extern int SimConnect_GetNextDispatch(
        nint simConnectHandle,
        out nint dispatchDataPointer,
        out uint dispatchDataByteCount);

    [DllImport("SimConnect.dll")]
    private static extern int SimConnect_SetDataOnSimObject(
        nint simConnectHandle,
        uint definitionId,
        uint objectId,
        uint flags,
        uint arrayCount,
        uint unitByteSize,
        nint dataPointer);

    [DllImport("SimConnect.dll", CharSet = CharSet.Ansi)]
    private static extern int SimConnect_SubscribeToSystemEvent(
        nint simConnectHandle,
        uint eventId,
        string systemEventName);

    /// <summary>
    /// Every received message starts with these three fields; the other RECV structs repeat them
    /// before their own.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SIMCONNECT_RECV
    {
        public uint dwSize;
        public uint dwVersion;
        public uint dwID;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIMCONNECT_RECV_EVENT
    {
        public uint dwSize;
        public uint dwVersion;
        public uint dwID;
        public uint uGroupID;
        public uint uEventID;
        public uint dwData;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIMCONNECT_RECV_EXCEPTION
    {
        public uint dwSize;
        public uint dwVersion;
        public uint dwID;
        public uint dwException;
        public uint dwSendID;
        public uint dwIndex;
    }

    /// <summary>
    /// Field order and count must match the native layout, since headerSize in
    /// ReadObjectDataMessage is taken from this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SIMCONNECT_RECV_SIMOBJECT_DATA
    {
        public uint dwSize;
        public uint dwVersion;
        public uint dwID;
        public uint dwRequestID;
        public uint dwObjectID;
        public uint dwDefineID;
        public uint dwFlags;
        public uint dwentrynumber;
        public uint dwoutof;
        public uint dwDefineCount;
    }
}
