/*
 * Carries the connected flag that CreateConnectionChanged wraps in a message.
 */
namespace DalraBex.Bridge.Contracts;

public sealed record ConnectionChangedPayload(bool Connected);
