using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalraBex.Bridge.Tests;

/// <summary>The real bridge (<see cref="Program"/>) on a test server, with one WebSocket client on /ws.</summary>
internal sealed class BridgeClient : IAsyncDisposable
{
    private static readonly TimeSpan MessageTimeout = TimeSpan.FromSeconds(15);

    private readonly WebApplicationFactory<Program> _factory;
    private readonly WebSocket _webSocket;

    private BridgeClient(WebApplicationFactory<Program> factory, WebSocket webSocket)
    {
        _factory = factory;
        _webSocket = webSocket;
    }

    public static async Task<BridgeClient> ConnectAsync(
        string dataSource,
        Action<IWebHostBuilder>? configure = null)
    {
        var factory = CreateFactory(dataSource, configure);
        var webSocket = await factory.Server.CreateWebSocketClient()
            .ConnectAsync(new Uri(factory.Server.BaseAddress, "ws"), CancellationToken.None);
        return new BridgeClient(factory, webSocket);
    }

    public static WebApplicationFactory<Program> CreateFactory(string dataSource, Action<IWebHostBuilder>? configure = null) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseSetting("Bridge:DataSource", dataSource);
            builder.UseSetting("Bridge:PollIntervalMs", "50");
            builder.UseSetting("Bridge:ReconnectBaseIntervalMs", "100");
            builder.UseSetting("Bridge:ReconnectMaxIntervalMs", "200");
            configure?.Invoke(builder);
        });

    /// <summary>Sends one text message, as the overlay does.</summary>
    public Task SendAsync(string message) =>
        _webSocket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The payload of the next message of this type that matches, skipping the others.</summary>
    public async Task<JsonElement> NextAsync(string type, Func<JsonElement, bool>? match = null)
    {
        using var timeout = new CancellationTokenSource(MessageTimeout);
        var buffer = new byte[64 * 1024];

        while (true)
        {
            var result = await _webSocket.ReceiveAsync(buffer, timeout.Token);
            var message = JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement;
            var payload = message.GetProperty("payload");
            if (message.GetProperty("type").GetString() == type && (match is null || match(payload)))
            {
                return payload;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _webSocket.Abort();
        await _factory.DisposeAsync();
    }
}
