/*
 * Pushes simulator state to one client at the interval set by `PollIntervalMs`. On each tick it
 * reads the current state and sends a connection-changed message if `Connected` differs from the
 * last value sent, then sends the full state update. Cancellation and socket errors end the loop.
 * Any other exception is sent to the client as a bridge-error message, and streaming goes on at
 * the next tick. On exit the socket is closed normally if it is still open.
 */
using System.Net.WebSockets;
using DalraBex.Bridge.Contracts;
using Microsoft.Extensions.Options;

namespace DalraBex.Bridge.Services;

public sealed class BridgeWebSocketStreamer
{
    private readonly BridgeOptions _bridgeOptions;
    private readonly ILogger<BridgeWebSocketStreamer> _logger;
    private readonly ISimStateProvider _simStateProvider;
    private readonly TimeProvider _timeProvider;

    public BridgeWebSocketStreamer(
        IOptions<BridgeOptions> bridgeOptions,
        ISimStateProvider simStateProvider,
        TimeProvider timeProvider,
        ILogger<BridgeWebSocketStreamer> logger)
    {
        _bridgeOptions = bridgeOptions.Value;
        _simStateProvider = simStateProvider;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task StreamAsync(WebSocket webSocket, CancellationToken cancellationToken)
    {
        bool? previousConnectionState = null;
        // Ticks come from the injected `TimeProvider`. A `PollIntervalMs` of 0 is rejected by
        // `PeriodicTimer`.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_bridgeOptions.PollIntervalMs), _timeProvider);

        while (CanContinueStreaming(webSocket, cancellationToken))
        {
            try
            {
                var currentState = await _simStateProvider.ReadCurrentStateAsync(cancellationToken);
                // The connection change goes out before the state update, so the client learns of
                // the change first.
                previousConnectionState = await SendConnectionChangedMessageIfNeededAsync(
                    webSocket,
                    currentState,
                    previousConnectionState,
                    cancellationToken);

                var message = BridgeMessage.CreateSimStateUpdated(currentState);
                await SendMessageAsync(webSocket, message, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (WebSocketException)
            {
                break;
            }
            catch (Exception exception)
            {
                await SendBridgeErrorMessageIfPossibleAsync(webSocket, exception, cancellationToken);
            }

            try
            {
                // False means the timer was disposed. `PeriodicTimer` keeps at most one missed
                // tick, so a slow read does not trigger a burst of catch-up sends.
                var waitSucceeded = await timer.WaitForNextTickAsync(cancellationToken);
                if (!waitSucceeded)
                {
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        await CloseWebSocketIfNeededAsync(webSocket, cancellationToken);
    }

    private static bool CanContinueStreaming(WebSocket webSocket, CancellationToken cancellationToken)
    {
        return webSocket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested;
    }

    private async Task<bool?> SendConnectionChangedMessageIfNeededAsync(
        WebSocket webSocket,
        SimStatePayload currentState,
        bool? previousConnectionState,
        CancellationToken cancellationToken)
    {
        // Since `previousConnectionState` starts as null, the first tick always sends. Example:
        // null then false sends false; false then false sends nothing; false then true sends true.
        if (previousConnectionState == currentState.Connected)
        {
            return previousConnectionState;
        }

        var connectionChangedMessage = BridgeMessage.CreateConnectionChanged(currentState.Connected);
        await SendMessageAsync(webSocket, connectionChangedMessage, cancellationToken);

        return currentState.Connected;
    }

    private static Task SendMessageAsync(WebSocket webSocket, BridgeMessage message, CancellationToken cancellationToken)
    {
        return BridgeWebSocketSender.SendAsync(webSocket, message, cancellationToken);
    }

    private async Task SendBridgeErrorMessageIfPossibleAsync(
        WebSocket webSocket,
        Exception exception,
        CancellationToken cancellationToken)
    {
        if (webSocket.State != WebSocketState.Open)
        {
            return;
        }

        var errorMessage = BridgeMessage.CreateBridgeError(exception.Message, DateTime.UtcNow);

        try
        {
            await SendMessageAsync(webSocket, errorMessage, cancellationToken);
        }
        catch (Exception sendException)
        {
            _logger.LogDebug(sendException, "Failed to send error message to WebSocket client.");
        }
    }

    private static async Task CloseWebSocketIfNeededAsync(WebSocket webSocket, CancellationToken cancellationToken)
    {
        // A socket that the client already closed, or that failed, is left untouched.
        if (webSocket.State != WebSocketState.Open)
        {
            return;
        }

        await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Bridge stream closed", cancellationToken);
    }
}
