/*
 * Wraps a function block's immutable snapshot as an aggregate: the private constructor leaves
 * FromSnapshot as the only way in, UniqueId reads through to the snapshot, and CreateSnapshot
 * returns that same snapshot object.
 */
using AgentModel;

namespace StEditor.Application.Domain.FunctionBlock;

public sealed record FunctionBlockSnapshot(Guid UniqueId, Name Name, Guid FunctionBlockComponentUId);

public sealed class FunctionBlock : AggregateRoot
{
    private readonly FunctionBlockSnapshot _snapshot;

    private FunctionBlock(FunctionBlockSnapshot snapshot) => _snapshot = snapshot;

    public Guid UniqueId => _snapshot.UniqueId;

    public static FunctionBlock FromSnapshot(FunctionBlockSnapshot snapshot) => new(snapshot);

    public FunctionBlockSnapshot CreateSnapshot() => _snapshot;
}
