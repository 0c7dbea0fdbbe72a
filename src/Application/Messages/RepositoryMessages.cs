/*
 * Messages that any component repository can take: reset, load or remove one component by
 * component id, and look up component ids by name or all of them. Removal needs an event handler.
 */
using AgentModel;
using FunctionalProgramming;

namespace StEditor.Application.Messages;

/// <summary>
/// Empties a repository, then runs the optional callback.
/// </summary>
public sealed class ResetRepository(Func<Task>? onReseted = null)
{
    public Option<Func<Task>> OnReseted { get; } = onReseted;
}

public sealed record LoadComponentByComponentUId(Guid ComponentUId);

public sealed record RemoveComponentByComponentUId(Guid ComponentUId, DomainEventHandler Handler);

public sealed record LoadComponentUIdsByName(string ProgramName);

public sealed record LoadAllComponentUIds;
