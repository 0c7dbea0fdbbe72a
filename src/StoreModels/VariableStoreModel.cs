/*
 * Converts variables between the domain snapshot and a flat storage record whose scope and
 * property are plain strings. From writes a record, and CreateSnapshot reads one back.
 */
using StEditor.Application.Domain.ProgramCode;

namespace StEditor.DAL.StoreModels;

internal sealed class VariableStoreModel
{
    public string Name { get; init; }
    public string Scope { get; init; }
    public string TypeName { get; init; }
    public object? DefaultValue { get; init; }
    public string Property { get; init; }
    public string? Comment { get; init; }

    internal static VariableStoreModel From(VariableSnapshot snapshot) => new()
    {
        Name = snapshot.Name,
        Scope = snapshot.Scope.GetInputValue(),
        TypeName = snapshot.TypeName,
        DefaultValue = snapshot.DefaultValue,
        Property = snapshot.Property.GetInputValue(),
        Comment = snapshot.Comment
    };

    /// <summary>
    /// A new Guid is drawn on every call, so the same stored record gets a different Id each time
    /// it is loaded.
    /// </summary>
    internal VariableSnapshot CreateSnapshot() => new VariableSnapshot(
        Id: Guid.NewGuid(),
        Name: Name,
        Scope: new VariableScope(Scope),
        TypeName: TypeName,
        Property: new VariableProperty(Property),
        Comment: Comment,
        DefaultValue: DefaultValue
    );
}
