namespace StEditor.Application.Messages.VariableTypeRepository;

/// <summary>
/// Asks for an elementary type by its name, in any case.
/// </summary>
public sealed record LoadVariableTypeByName(string Name);

public sealed record LoadAllVariableTypes;

public sealed record LoadAllVariableTypeNames;
