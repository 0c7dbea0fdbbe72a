/*
 * Commands and a query for a program repository: create one, update one found by component id or
 * by unique id, or load all. Only creation takes a nullable handler; the updates require one but
 * may omit both callbacks.
 */
using AgentModel;
using StEditor.Application.Domain.ProgramCode;

namespace StEditor.Application.Messages.ProgramCodeRepository;

public sealed record CreateProgram(Program Program, DomainEventHandler? Handler, Func<ProgramSnapshot, Task> OnSuccess);

public sealed record UpdateProgramByComponentUId(
    Guid ComponentUId,
    Func<Program, Task> Update,
    DomainEventHandler Handler,
    Func<Task>? OnSuccess = null,
    Func<Exception, Task>? OnFailure = null);

public sealed record UpdateProgramByUniqueId(
    Guid ProgramCodeUId,
    Func<Program, Task> Update,
    DomainEventHandler Handler,
    Func<Task>? OnSuccess = null,
    Func<Exception, Task>? OnFailure = null);

public sealed record LoadAllPrograms;
