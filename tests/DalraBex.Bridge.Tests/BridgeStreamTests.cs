using System.Net;
using System.Net.WebSockets;
using DalraBex.Bridge.Providers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace DalraBex.Bridge.Tests;

public class BridgeStreamTests
{
    [Fact]
    public async Task PlainRequestAndPagesOfOtherOriginsAreRefusedOnWs()
    {
        await using var factory = BridgeClient.CreateFactory(
            "Automatic",
            builder => builder.UseSetting("Bridge:AllowedOrigins:0", "http://localhost:3000"));

        var response = await factory.CreateClient().GetAsync("/ws");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);

        Task<WebSocket> ConnectFrom(string origin)
        {
            var client = factory.Server.CreateWebSocketClient();
            client.ConfigureRequest = request => request.Headers.Origin = origin;
            return client.ConnectAsync(new Uri(factory.Server.BaseAddress, "ws"), CancellationToken.None);
        }

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ConnectFrom("https://example.com"));
        Assert.Contains("403", refused.Message);
        using var allowed = await ConnectFrom("http://localhost:3000");
        Assert.Equal(WebSocketState.Open, allowed.State);
    }

    [Fact]
    public async Task WithoutSimulatorStreamsDisconnectedStateAndRefusesWrites()
    {
        await using var client = await BridgeClient.ConnectAsync("Automatic");

        Assert.False((await client.NextAsync("connectionChanged")).GetProperty("connected").GetBoolean());
        var first = await client.NextAsync("simStateUpdated");
        var second = await client.NextAsync("simStateUpdated");
        Assert.False(second.GetProperty("connected").GetBoolean());
        Assert.True(second.GetProperty("simTimeUtc").GetDateTime() > first.GetProperty("simTimeUtc").GetDateTime());

        await client.SendAsync("not json");
        await client.SendAsync("""{"type":"readLVar","name":"L:A","value":1,"requestId":"other"}""");
        await client.SendAsync("""{"type":"writeLVar","name":"L:A","value":1,"requestId":"r1"}""");
        var result = await client.NextAsync("writeLVarResult");
        Assert.Equal("r1", result.GetProperty("requestId").GetString());
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Equal("not-connected", result.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task FailedReadIsReportedAndTheStreamGoesOn()
    {
        var source = new FakeSimDataSource { SimulatorRunning = true, ReadFailure = new InvalidOperationException("read failed") };
        await using var client = await BridgeClient.ConnectAsync(
            "Automatic",
            builder => builder.ConfigureTestServices(services => services.AddSingleton<ISimDataSource>(source)));

        Assert.Equal("read failed", (await client.NextAsync("bridgeError")).GetProperty("message").GetString());
        source.ReadFailure = null;
        Assert.True((await client.NextAsync("simStateUpdated")).GetProperty("connected").GetBoolean());
    }
}
