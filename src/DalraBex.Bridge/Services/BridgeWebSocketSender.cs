/*
 * Serialises a `BridgeMessage` to UTF-8 JSON and sends it as one complete text frame. A per-socket
 * semaphore lets the streamer and the receiver share a socket without their sends overlapping.
 * `ConditionalWeakTable` ties each semaphore's lifetime to its socket.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using DalraBex.Bridge.Contracts;

namespace DalraBex.Bridge.Services;

public static class BridgeWebSocketSender
{
    private static readonly JsonSerializerOptions JsonSerializerOptions = new(JsonSerializerDefaults.Web);
    private static readonly ConditionalWeakTable<WebSocket, SemaphoreSlim> SendLocks = new();

    public static async Task SendAsync(WebSocket webSocket, BridgeMessage message, CancellationToken cancellationToken)
    {
        // Serialising before taking the lock keeps the locked section down to the send itself.
        var messageBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, JsonSerializerOptions));
        var sendLock = SendLocks.GetValue(webSocket, _ => new SemaphoreSlim(1, 1));
        // If cancellation hits while waiting, this throws before `try`, so no release happens for
        // a lock never taken.
        await sendLock.WaitAsync(cancellationToken);

        try
        {
            await webSocket.SendAsync(
                new ArraySegment<byte>(messageBytes),
                WebSocketMessageType.Text,
                endOfMessage: true,
                cancellationToken);
        }
        finally
        {
            sendLock.Release();
        }
    }
}
