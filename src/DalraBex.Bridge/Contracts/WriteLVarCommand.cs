/*
 * Immutable request to set a named variable; RequestId defaults to null.
 */
namespace DalraBex.Bridge.Contracts;

public sealed record WriteLVarCommand(string Type, string Name, double Value, string? RequestId = null);
