/*
 * Events for a removed program, function or function block; only ProgramRemoved also carries a
 * unique id.
 */
namespace StEditor.Application.Domain.Events;

public sealed record ProgramRemoved(Guid ComponentUId, Guid UniqueId, string Name);

public sealed record FunctionRemoved(Guid ComponentUId, string Name);

public sealed record FunctionBlockRemoved(Guid ComponentUId, string Name);
