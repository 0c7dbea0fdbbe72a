/*
 * The same create and update-by-component-id commands for functions; the update needs an event
 * handler, while its success and failure callbacks default to null.
 */
using AgentModel;
using StEditor.Application.Domain.Function;

namespace StEditor.Application.Messages.FunctionRepository;

public sealed record CreateFunction(Function Function, DomainEventHandler? Handler, Func<FunctionSnapshot, Task> OnSuccess);

public sealed record UpdateFunctionByComponentUId(
    Guid ComponentUId,
    Func<Function, Task> Update,
    DomainEventHandler Handler,
    Func<Task>? OnSuccess = null,
    Func<Exception, Task>? OnFailure = null);
