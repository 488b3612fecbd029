namespace DalraBex.Bridge.Contracts;

public sealed class BridgeOptions
{
    /// <summary>
    /// Name of the configuration section these options are bound from.
    /// </summary>
    public const string ConfigurationKey = "Bridge";

    public BridgeDataSourceKind DataSource { get; init; }

    /// <summary>
    /// Defaults to 100 ms between polls.
    /// </summary>
    public int PollIntervalMs { get; init; } = 100;

    /// <summary>
    /// Reconnect delays start at 2 s and are capped at 30 s.
    /// </summary>
    public int ReconnectBaseIntervalMs { get; init; } = 2000;

    public int ReconnectMaxIntervalMs { get; init; } = 30000;

    /// <summary>The browser origins whose pages may use /ws; a request without an Origin header always may.</summary>
    public string[] AllowedOrigins { get; init; } = [];
}
