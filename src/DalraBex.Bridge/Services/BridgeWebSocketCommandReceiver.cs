/*
 * Reads client text messages and applies them as LVar writes on the shared data source. Each
 * message is rebuilt from its frames and parsed as a `WriteLVarCommand`. It is ignored when
 * malformed, when its type is not `WriteLVar`, or when it has no name. When a `RequestId` is
 * present, a result carrying success and a failure reason is sent back through
 * `BridgeWebSocketSender`, which also orders sends coming from the streamer. The loop ends on a
 * Close frame, on cancellation or on a socket error.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using DalraBex.Bridge.Contracts;
using DalraBex.Bridge.Providers;

namespace DalraBex.Bridge.Services;

public sealed class BridgeWebSocketCommandReceiver
{
    private readonly ISimDataSource _simDataSource;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly ILogger<BridgeWebSocketCommandReceiver> _logger;

    public BridgeWebSocketCommandReceiver(ISimDataSource simDataSource, ILogger<BridgeWebSocketCommandReceiver> logger)
    {
        _simDataSource = simDataSource;
        _logger = logger;
        _jsonSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    public async Task ReceiveAsync(WebSocket webSocket, CancellationToken cancellationToken)
    {
        // The 4 KiB buffer is reused for every frame; longer messages are assembled in
        // `ReceiveMessageAsync`.
        var buffer = new byte[4 * 1024];

        while (webSocket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
        {
            string? message;

            try
            {
                message = await ReceiveMessageAsync(webSocket, buffer, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (WebSocketException)
            {
                break;
            }

            // Null means the client sent a Close frame.
            if (message == null)
            {
                return;
            }

            // Messages are handled one at a time; the next receive waits until this write and any
            // reply are done.
            await HandleMessageAsync(webSocket, message, cancellationToken);
        }
    }

    private static async Task<string?> ReceiveMessageAsync(WebSocket webSocket, byte[] buffer, CancellationToken cancellationToken)
    {
        using var stream = new MemoryStream();

        WebSocketReceiveResult result;
        do
        {
            // Frames are appended until `EndOfMessage`. A 10,000-byte message needs at least three
            // reads with this buffer: 4096 + 4096 + 1808.
            result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

            // A Close frame arriving mid-message discards any bytes already gathered. Binary
            // messages are not told apart and are decoded as UTF-8 like text.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            stream.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private async Task HandleMessageAsync(WebSocket webSocket, string messageText, CancellationToken cancellationToken)
    {
        WriteLVarCommand? command;

        try
        {
            // Web defaults match camelCase property names case-insensitively.
            command = JsonSerializer.Deserialize<WriteLVarCommand>(messageText, _jsonSerializerOptions);
        }
        catch (JsonException exception)
        {
            _logger.LogDebug(exception, "Received malformed bridge command message.");
            return;
        }

        // `command` is null when the text is the JSON literal null.
        if (command == null || command.Type != BridgeMessageType.WriteLVar || string.IsNullOrWhiteSpace(command.Name))
        {
            return;
        }

        var success = _simDataSource.TryWriteLVar(command.Name, command.Value);

        if (!success)
        {
            _logger.LogDebug("Could not write LVar {Name}.", command.Name);
        }

        // Without a `RequestId`, the write is fire-and-forget and nothing is sent back.
        if (string.IsNullOrEmpty(command.RequestId))
        {
            return;
        }

        var result = new WriteLVarResultPayload(
            command.RequestId,
            command.Name,
            success,
            success ? null : DescribeWriteFailure());

        await SendResultAsync(webSocket, result, cancellationToken);
    }

    /// <summary>
    /// The reason is computed after the failed write, in this order: "not-connected", then
    /// "unsupported" for X-Plane, otherwise "write-failed".
    /// </summary>
    private string DescribeWriteFailure()
    {
        if (!_simDataSource.IsConnected)
        {
            return "not-connected";
        }

        return _simDataSource.Simulator == "xplane" ? "unsupported" : "write-failed";
    }

    private async Task SendResultAsync(WebSocket webSocket, WriteLVarResultPayload result, CancellationToken cancellationToken)
    {
        try
        {
            await BridgeWebSocketSender.SendAsync(webSocket, BridgeMessage.CreateWriteLVarResult(result), cancellationToken);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
            _logger.LogDebug(exception, "Could not send LVar write result.");
        }
    }
}
