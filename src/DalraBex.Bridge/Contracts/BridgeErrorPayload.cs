/*
 * Carries a bridge error's message and the UTC time it happened.
 */
namespace DalraBex.Bridge.Contracts;

public sealed record BridgeErrorPayload(string Message, DateTime OccurredAtUtc);
