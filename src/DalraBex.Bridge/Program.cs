/*
 * Hosts a loopback-only web server whose single `/ws` WebSocket endpoint links clients to the
 * simulator bridge. All bridge services are registered as singletons, so every connection shares
 * one data source and one state provider. The data source is picked once by `SimDataSourceFactory`
 * from the configured `DataSource` value, the candidate sources and the probe. For each accepted
 * socket, a state streamer and a command receiver run side by side under one linked token. When
 * either of them ends, the other is cancelled, and the handler waits for both before the socket is
 * disposed.
 */
using System.Net.WebSockets;
using DalraBex.Bridge.Contracts;
using DalraBex.Bridge.Services;
using DalraBex.Bridge.Providers;
using DalraBex.Bridge.Providers.SimConnect;
using DalraBex.Bridge.Providers.XPlane;
using Microsoft.Extensions.Options;

public class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Binds `BridgeOptions` from the configuration section named by
        // `BridgeOptions.ConfigurationKey`; the factory below, the origin check and the streamer
        // all read this one bound instance through `IOptions`.
        builder.Services.Configure<BridgeOptions>(builder.Configuration.GetSection(BridgeOptions.ConfigurationKey));

        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<ISimConnectNative, SimConnectNative>();
        builder.Services.AddSingleton<SimConnectDataSource>();
        builder.Services.AddSingleton<FsuipcConnection>();
        builder.Services.AddSingleton<XPlanePluginDataSource>();
        builder.Services.AddSingleton<SimDataSourceProbe>();
        // Being a singleton factory, this runs on first resolution only. The candidates it hands
        // over are the same singleton instances registered above.
        builder.Services.AddSingleton<ISimDataSource>(serviceProvider =>
        {
            var options = serviceProvider.GetRequiredService<IOptions<BridgeOptions>>().Value;

            var candidates = new SimDataSourceCandidates(
                serviceProvider.GetRequiredService<SimConnectDataSource>(),
                serviceProvider.GetRequiredService<XPlanePluginDataSource>(),
                serviceProvider.GetRequiredService<FsuipcConnection>());

            return SimDataSourceFactory.Create(
                options.DataSource,
                candidates,
                serviceProvider.GetRequiredService<SimDataSourceProbe>());
        });
        builder.Services.AddSingleton<ISimStateProvider, SimStateProvider>();
        builder.Services.AddSingleton<BridgeWebSocketStreamer>();
        builder.Services.AddSingleton<BridgeWebSocketCommandReceiver>();

        builder.WebHost.UseUrls("http://127.0.0.1:5088");

        var app = builder.Build();

        app.UseWebSockets();

        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            var origin = context.Request.Headers.Origin.ToString();
            var allowedOrigins = context.RequestServices
                .GetRequiredService<IOptions<BridgeOptions>>().Value.AllowedOrigins;
            if (origin.Length > 0 && !allowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
            var streamer = context.RequestServices.GetRequiredService<BridgeWebSocketStreamer>();
            var receiver = context.RequestServices.GetRequiredService<BridgeWebSocketCommandReceiver>();
            // Cancelling this source stops both loops, and a client abort reaches them through the
            // same token.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);

            var streamTask = streamer.StreamAsync(webSocket, linkedCts.Token);
            var receiveTask = receiver.ReceiveAsync(webSocket, linkedCts.Token);

            await Task.WhenAny(streamTask, receiveTask);
            // The first task to finish, for example the receiver returning on a Close frame,
            // cancels the other.
            linkedCts.Cancel();

            // The empty continuation makes this await ignore faults or cancellation in either
            // task. Waiting for both keeps the `using` from disposing the socket while one is
            // still using it.
            await Task.WhenAll(streamTask, receiveTask)
                .ContinueWith(_ => { }, TaskScheduler.Default);
        });

        app.Run();
    }
}
