/*
 * Wraps a function's immutable snapshot as an aggregate: FromSnapshot is the only way to build
 * one, and CreateSnapshot hands back the very snapshot it was given.
 */
using AgentModel;

namespace StEditor.Application.Domain.Function;

public sealed record FunctionSnapshot(Guid UniqueId, Name Name, Guid FunctionComponentUId);

public sealed class Function : AggregateRoot
{
    private readonly FunctionSnapshot _snapshot;

    private Function(FunctionSnapshot snapshot) => _snapshot = snapshot;

    public Guid UniqueId => _snapshot.UniqueId;

    public static Function FromSnapshot(FunctionSnapshot snapshot) => new(snapshot);

    public FunctionSnapshot CreateSnapshot() => _snapshot;
}
