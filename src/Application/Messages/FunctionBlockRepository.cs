/*
 * Commands to a function-block repository: create, with an optional event handler and a callback
 * given the snapshot, or update by component id, where both outcome callbacks may be omitted.
 */
using AgentModel;
using StEditor.Application.Domain.FunctionBlock;

namespace StEditor.Application.Messages.FunctionBlockRepository;

public sealed record CreateFunctionBlock(
    FunctionBlock FunctionBlock,
    DomainEventHandler? Handler,
    Func<FunctionBlockSnapshot, Task> OnSuccess);

public sealed record UpdateFunctionBlockByComponentUId(
    Guid ComponentUId,
    Func<FunctionBlock, Task> Update,
    DomainEventHandler Handler,
    Func<Task>? OnSuccess = null,
    Func<Exception, Task>? OnFailure = null);
