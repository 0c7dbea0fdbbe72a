/*
 * Messages to a debug-mode repository: create a session, change it through a synchronous update
 * with success and failure callbacks, and query breakpoints, possible locations or the debugger
 * location, some of them by component.
 */
using AgentModel;
using FunctionalProgramming;
using StEditor.Application.Domain.DebugMode;

namespace StEditor.Application.Messages.DebugModeRepository;

public sealed record CreateDebugMode(DebugMode Aggregate);

public sealed record UpdateDebugMode(
    Action<DebugMode> Update,
    Option<DomainEventHandler> Handler,
    Func<Task> OnSuccess,
    Func<Exception, Task> OnFailure);

public sealed record LoadBreakpointsByComponentUId(Guid ComponentUId);

public sealed record LoadPossibleLocationsByComponentUId(Guid ComponentUId);

public sealed record LoadDebuggerLocation;

public sealed record LoadBreakpoints;
