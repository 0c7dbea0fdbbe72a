/*
 * Holds at most one debug-mode snapshot and serves the registered commands and queries against it.
 * CreateDebugMode has to run first. Each update rebuilds a live DebugMode from the snapshot,
 * applies the change, stores a fresh snapshot and then forwards the recorded events. Every query
 * throws until a snapshot exists. ResetRepository clears the snapshot so that a new create can
 * succeed.
 */
using System;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using FunctionalProgramming;
using StEditor.Application.Domain.DebugMode;
using StEditor.Application.Messages;
using StEditor.Application.Messages.DebugModeRepository;
using static FunctionalProgramming.Prelude;

namespace StEditor.DAL;

internal sealed class DebugModeRepository : RepositoryAgent<Application.Domain.DebugMode.DebugMode, Guid>
{
    /// <summary>
    /// None until CreateDebugMode runs and again after ResetRepository; while it is None, every
    /// query and update raises InvalidOperationException.
    /// </summary>
    private Option<DebugModeSnapshot> _debugMode = None;

    public DebugModeRepository(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent) : base(errorHandler, logAgent)
    {
        RegisterHandler<ResetRepository>(Handle);
        RegisterHandler<CreateDebugMode>(Handle);
        RegisterHandler<UpdateDebugMode>(Handle);
        RegisterAskHandler<LoadBreakpointsByComponentUId, FList<Breakpoint>>(Handle);
        RegisterAskHandler<LoadPossibleLocationsByComponentUId, FList<BreakpointLocation>>(Handle);
        RegisterAskHandler<LoadDebuggerLocation, Option<DebuggerLocation>>(Handle);
        RegisterAskHandler<LoadBreakpoints, FList<Breakpoint>>(Handle);
    }

    /// <summary>
    /// A second create without a reset in between throws, so there is only ever one debug session.
    /// </summary>
    private void Handle(CreateDebugMode c)
    {
        _debugMode.Match(
                snapshot => throw new InvalidOperationException(),
                () => _debugMode = c.Aggregate.CreateSnapshot());
    }

    private Task Handle(ResetRepository c)
    {
        _debugMode = None;

        return _debugMode.MatchAll(() => c.OnReseted.Tap(callback => callback()));
    }

    /// <summary>
    /// Everything thrown inside, including the exception for a missing snapshot, goes to
    /// c.OnFailure instead of escaping the handler.
    /// </summary>
    private Task Handle(UpdateDebugMode c) =>
        TryCatch(() =>
        {
            // The stored snapshot is replaced before the recorded events are sent and before
            // OnSuccess runs, so both of them follow the updated state.
            return _debugMode
                .ThrowIfNone<InvalidOperationException>()
                .Map(debugModeSnapshot => new Application.Domain.DebugMode.DebugMode(debugModeSnapshot))
                .Tap(debugMode => c.Update(debugMode))
                .Tap(debugMode => _debugMode = debugMode.CreateSnapshot())
                .Tap(debugMode => c.Handler.Tap(handler => handler.SendAllRecordedEvents(debugMode)))
                .Then(_ => c.OnSuccess());
        }).MatchError(c.OnFailure);

    /// <summary>
    /// Keeps only the breakpoints whose location belongs to the requested component; if none match,
    /// the result is empty.
    /// </summary>
    private FList<Breakpoint> Handle(LoadBreakpointsByComponentUId c) =>
        _debugMode.ThrowIfNone<InvalidOperationException>()
            .Map(debugModeSnapshot => debugModeSnapshot.Breakpoints.Where(b => b.Location.ComponentUId == c.ComponentUId))
            .Unwrap();

    private FList<BreakpointLocation> Handle(LoadPossibleLocationsByComponentUId c) =>
        _debugMode.ThrowIfNone<InvalidOperationException>()
            .Map(debugModeSnapshot => debugModeSnapshot.PossibleBreakpointLocations
                .Where(location => location.ComponentUId == c.ComponentUId))
            .Unwrap();

    /// <summary>
    /// Bind flattens the nested option. A missing session throws, while a session with no current
    /// debugger location gives None.
    /// </summary>
    private Option<DebuggerLocation> Handle(LoadDebuggerLocation c) =>
        _debugMode.ThrowIfNone<InvalidOperationException>().Bind(debugModeSnapshot => debugModeSnapshot.CurrentDebuggerLocation);

    private FList<Breakpoint> Handle(LoadBreakpoints c) =>
        _debugMode.ThrowIfNone<InvalidOperationException>()
            .Map(debugModeSnapshot => debugModeSnapshot.Breakpoints)
            .Unwrap();
}
