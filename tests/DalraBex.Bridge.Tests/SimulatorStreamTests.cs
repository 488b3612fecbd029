using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using DalraBex.Bridge.Providers.XPlane;

namespace DalraBex.Bridge.Tests;

/// <summary>Each simulator's job through the real bridge, on the stand-ins under stubs/ and their sample files.</summary>
public class SimulatorStreamTests
{
    private const string WriteBoardingState =
        """{"type":"writeLVar","name":"L:FSDT_GSX_BOARDING_STATE","value":3,"requestId":"w1"}""";

    [Fact]
    public async Task SimConnectStreamsTheStateFileAndWritesLVarsUntilTheSimulatorQuits()
    {
        var state = File.ReadAllText("stubs/simconnect/state.txt");
        var stateFile = Path.GetTempFileName();
        File.WriteAllText(stateFile, state);
        // The stand-in SimConnect.dll reads the variable through the C library, which .NET's own copy does not reach.
        SetEnv("SIMCONNECT_STATE_FILE", stateFile, 1);

        try
        {
            await using var client = await BridgeClient.ConnectAsync("SimConnect");

            var simState = await client.NextAsync("simStateUpdated", IsConnected);
            Assert.Equal(22000 * 0.45359237, simState.GetProperty("fuelTotalWeightKg").GetDouble(), 6);
            Assert.Equal(75, simState.GetProperty("fuelLeftPercent").GetDouble());
            Assert.Equal(-0.461941, simState.GetProperty("longitudeDeg").GetDouble());
            Assert.Equal("A20N", simState.GetProperty("aircraftModel").GetString());
            Assert.Equal("D-ABEX", simState.GetProperty("registration").GetString());
            Assert.Equal(6, simState.GetProperty("gsxDepartureState").GetDouble());
            Assert.False(simState.GetProperty("isPaused").GetBoolean());

            File.WriteAllText(stateFile, state.Replace("Pause_EX1=0", "Pause_EX1=4"));
            await client.NextAsync("simStateUpdated", payload => payload.GetProperty("isPaused").GetBoolean());

            await AssertWriteIsStreamedAsync(client);
            await AssertReconnectsAfterStateFileIsBackAsync(client, stateFile, state);
        }
        finally
        {
            UnsetEnv("SIMCONNECT_STATE_FILE");
            File.Delete(stateFile);
        }
    }

    [Fact]
    public async Task FsuipcConvertsEveryOffsetAndWritesLVarsUntilTheSimulatorGoes()
    {
        var state = File.ReadAllText("stubs/fsuipc/state.txt");
        var stateFile = Path.GetTempFileName();
        File.WriteAllText(stateFile, state);
        Environment.SetEnvironmentVariable("FSUIPC_STATE_FILE", stateFile);

        try
        {
            await using var client = await BridgeClient.ConnectAsync("Fsuipc");

            var simState = await client.NextAsync("simStateUpdated", IsConnected);
            double Number(string name) => simState.GetProperty(name).GetDouble();
            bool Flag(string name) => simState.GetProperty(name).GetBoolean();
            Assert.Equal(51.4706, Number("latitudeDeg"), 6);
            Assert.Equal(-0.461941, Number("longitudeDeg"), 6);
            Assert.Equal(3500, Number("altitudeFt"), 3);
            Assert.Equal(210, Number("groundSpeedKts"), 3);
            Assert.Equal(1800, Number("verticalSpeedFpm"), 0);
            Assert.Equal(205, Number("indicatedAirspeedKts"));
            Assert.Equal(270, Number("headingDeg"), 6);
            Assert.Equal(-5, Number("bankAngleDeg"), 6);
            Assert.Equal(-8, Number("pitchAngleDeg"), 6);
            Assert.Equal(22000 * 0.45359237, Number("fuelTotalWeightKg"), 6);
            Assert.Equal((75, 50), (Number("fuelLeftPercent"), Number("fuelRightPercent")));
            Assert.Equal(656 / 625.0, Number("gForce"), 6);
            Assert.Equal((true, true, true, false), (Flag("beaconOn"), Flag("landingLightsOn"), Flag("strobesOn"), Flag("taxiLightsOn")));
            Assert.Equal((true, true, false), (Flag("spoilersDeployed"), Flag("flapsDeployed"), Flag("gearHandleDown")));
            Assert.Equal((49500, 53100), (Number("simZuluTimeSeconds"), Number("simLocalTimeSeconds")));
            Assert.Equal((6, 1, 6, 1), (Number("gsxBoardingState"), Number("gsxDeboardingState"), Number("gsxDepartureState"), Number("gsxCouatlStarted")));
            Assert.Equal(("A20N", "D-ABEX", "13"), (simState.GetProperty("aircraftModel").GetString(), simState.GetProperty("registration").GetString(), simState.GetProperty("simulatorVersion").GetString()));

            await AssertWriteIsStreamedAsync(client);
            await AssertReconnectsAfterStateFileIsBackAsync(client, stateFile, state);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FSUIPC_STATE_FILE", null);
            File.Delete(stateFile);
        }
    }

    [Fact]
    public async Task XPlaneStreamsPluginFramesUntilTheyStop()
    {
        var frame = File.ReadAllBytes("stubs/xplane/frame.json");
        await using var client = await BridgeClient.ConnectAsync("XPlane");
        using var plugin = new UdpClient();
        using var stopPlugin = new CancellationTokenSource();
        var sending = Task.Run(async () =>
        {
            while (!stopPlugin.IsCancellationRequested)
            {
                await plugin.SendAsync(frame, new IPEndPoint(IPAddress.Loopback, XPlanePluginDataSource.Port));
                await Task.Delay(100);
            }
        });

        var simState = await client.NextAsync("simStateUpdated", IsConnected);
        Assert.Equal(108.03 * 1.9438444924574, simState.GetProperty("groundSpeedKts").GetDouble(), 6);
        Assert.Equal(1066.8 * 3.28084, simState.GetProperty("altitudeFt").GetDouble(), 6);
        Assert.Equal((-5, -8), (simState.GetProperty("bankAngleDeg").GetDouble(), simState.GetProperty("pitchAngleDeg").GetDouble()));
        Assert.Equal("xplane", simState.GetProperty("simulator").GetString());

        await client.SendAsync(WriteBoardingState);
        Assert.Equal("unsupported", (await client.NextAsync("writeLVarResult")).GetProperty("reason").GetString());

        stopPlugin.Cancel();
        await sending;
        Assert.False((await client.NextAsync("connectionChanged")).GetProperty("connected").GetBoolean());
    }

    [Fact]
    public void XPlaneParserTakesTheBrakeThresholdAndOutermostFittedTanksAndSkipsMalformedFrames()
    {
        var snapshot = XPlanePluginFrameParser.TryParseSnapshot(
            """{"parkingBrakeRatio":0.5,"fuelCapacityKg":1000,"fuelTankKg":[0,100,200,25,0],"fuelTankCapacityRatios":[0,0.2,0.5,0.1,0]}"""u8);
        Assert.True(snapshot!.ParkingBrakeSet);
        Assert.Equal((0.5, 0.25), (snapshot.FuelLeftLevel, snapshot.FuelRightLevel));

        Assert.False(XPlanePluginFrameParser.TryParseSnapshot("""{"parkingBrakeRatio":0.49}"""u8)!.ParkingBrakeSet);
        Assert.Null(XPlanePluginFrameParser.TryParseSnapshot("""{"roll":"level"}"""u8));
        Assert.Null(XPlanePluginFrameParser.TryParseSnapshot("not json"u8));
    }

    private static bool IsConnected(JsonElement payload) => payload.GetProperty("connected").GetBoolean();

    private static async Task AssertWriteIsStreamedAsync(BridgeClient client)
    {
        await client.SendAsync(WriteBoardingState);
        Assert.True((await client.NextAsync("writeLVarResult")).GetProperty("ok").GetBoolean());
        await client.NextAsync("simStateUpdated", payload => payload.GetProperty("gsxBoardingState").GetDouble() == 3);
    }

    /// <summary>The state file going away is the simulator going away; the bridge tries again until it is back.</summary>
    private static async Task AssertReconnectsAfterStateFileIsBackAsync(BridgeClient client, string stateFile, string state)
    {
        File.Delete(stateFile);
        Assert.False((await client.NextAsync("connectionChanged")).GetProperty("connected").GetBoolean());
        File.WriteAllText(stateFile, state);
        Assert.True((await client.NextAsync("connectionChanged")).GetProperty("connected").GetBoolean());
    }

    [DllImport("libc.so.6", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    [DllImport("libc.so.6", EntryPoint = "unsetenv")]
    private static extern int UnsetEnv(string name);
}
