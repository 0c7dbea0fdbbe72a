/*
 * Models a program as an aggregate over an immutable snapshot of its name, ids and declared
 * variables, along with the value types that describe a variable. Program only wraps and returns
 * its snapshot. VariableScope and VariableProperty keep the text they were entered as, and
 * VariableType exposes just the name from a full elementary type description.
 */
using AgentModel;

namespace StEditor.Application.Domain.ProgramCode;

public sealed record ProgramSnapshot(
    Guid UniqueId,
    Name Name,
    Guid ProgramComponentUId,
    IReadOnlyList<VariableSnapshot> Variables);

public sealed class Program : AggregateRoot
{
    private readonly ProgramSnapshot _snapshot;

    private Program(ProgramSnapshot snapshot) => _snapshot = snapshot;

    public Guid UniqueId => _snapshot.UniqueId;

    public static Program FromSnapshot(ProgramSnapshot snapshot) => new(snapshot);

    public ProgramSnapshot CreateSnapshot() => _snapshot;
}

public sealed record VariableSnapshot(
    Guid Id,
    string Name,
    VariableScope Scope,
    string TypeName,
    VariableProperty Property,
    string? Comment,
    object? DefaultValue);

/// <summary>
/// The section a variable is declared in, kept as the text it was entered as.
/// </summary>
public sealed record VariableScope
{
    /// <summary>
    /// Records compare every instance field, private ones included, so two scopes built from "VAR"
    /// are equal.
    /// </summary>
    private readonly string _inputValue;

    public VariableScope(string inputValue) => _inputValue = inputValue;

    public string GetInputValue() => _inputValue;
}

/// <summary>
/// A variable's qualifier, kept as the text it was entered as.
/// </summary>
public sealed record VariableProperty
{
    private readonly string _inputValue;

    public VariableProperty(string inputValue) => _inputValue = inputValue;

    public string GetInputValue() => _inputValue;
}

public sealed record VariableTypeSnapshot(
    string Name,
    string TypeGroup,
    int BitSize,
    Type ClrType,
    object MinValue,
    object MaxValue,
    object DefaultValue);

public sealed class VariableType(VariableTypeSnapshot snapshot)
{
    public string Name => snapshot.Name;
}
