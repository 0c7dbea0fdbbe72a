/*
 * Checks the built-in variable-type repository, which lists fifteen elementary types in a fixed
 * order and finds them by name regardless of case. Also checks the round trip of a variable
 * through its store model.
 */
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Messages.VariableTypeRepository;
using StEditor.DAL.StoreModels;

namespace StEditor.DAL.Tests;

public sealed class VariableTests
{
    /// <summary>
    /// Expected names in the exact order the repository returns them, since the comparisons go
    /// element by element.
    /// </summary>
    private static readonly string[] ElementaryTypes =
        ["BOOL", "BYTE", "WORD", "DWORD", "LWORD", "REAL", "LREAL", "USINT", "UINT", "UDINT", "ULINT", "SINT", "INT", "DINT", "LINT"];

    private readonly VariableTypeRepository _repository = new(new Recorder());

    [Fact]
    public async Task LoadVariableTypeByName_FindsTheTypeInAnyCase_AndGivesNullForAnUnknownName()
    {
        Assert.Equal("DINT", (await _repository.Ask<VariableType?>(new LoadVariableTypeByName("dint")))!.Name);
        // STRING is not among the fifteen, so the lookup gives null.
        Assert.Null(await _repository.Ask<VariableType?>(new LoadVariableTypeByName("STRING")));
    }

    [Fact]
    public async Task LoadAllVariableTypes_GivesTheFifteenElementaryTypes()
    {
        var types = await _repository.Ask<VariableType[]>(new LoadAllVariableTypes());

        Assert.Equal(ElementaryTypes, types.Select(type => type.Name));
    }

    [Fact]
    public async Task LoadAllVariableTypeNames_GivesTheirNames()
    {
        Assert.Equal(ElementaryTypes, await _repository.Ask<string[]>(new LoadAllVariableTypeNames()));
    }

    [Fact]
    public void VariableStoreModel_TurnsAVariableIntoARecordAndBack_UnderANewId()
    {
        var variable = new VariableSnapshot(
            Guid.NewGuid(), "count", new VariableScope("VAR_INPUT"), "INT", new VariableProperty("RETAIN"), "items seen", (short)3);

        var record = VariableStoreModel.From(variable);
        var loaded = record.CreateSnapshot();

        // The record keeps scope and property as plain strings.
        Assert.Equal(("VAR_INPUT", "RETAIN"), (record.Scope, record.Property));
        Assert.NotEqual(variable.Id, loaded.Id);
        // Converting back yields a new Id, and every other field equals the original.
        Assert.Equal(variable with { Id = loaded.Id }, loaded);
    }
}
