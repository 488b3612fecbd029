/*
 * Immutable outcome of a variable write, with an optional request ID and reason.
 */
namespace DalraBex.Bridge.Contracts;

public sealed record WriteLVarResultPayload(string? RequestId, string Name, bool Ok, string? Reason);
