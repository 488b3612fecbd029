namespace DalraBex.Bridge.Contracts;

public sealed class BridgeOptions
{
    public const string ConfigurationKey = "Bridge";

    public BridgeDataSourceKind DataSource { get; init; }

    public int PollIntervalMs { get; init; } = 100;

    public int ReconnectBaseIntervalMs { get; init; } = 2000;

    public int ReconnectMaxIntervalMs { get; init; } = 30000;
}
