/*
 * Holds a debugging session's state as one immutable snapshot: the breakpoints set, the places a
 * breakpoint may go, and the debugger's current location, if any. The aggregate only hands that
 * snapshot back.
 */
using AgentModel;
using FunctionalProgramming;

namespace StEditor.Application.Domain.DebugMode;

public sealed record DebugModeSnapshot(
    FList<Breakpoint> Breakpoints,
    FList<BreakpointLocation> PossibleBreakpointLocations,
    Option<DebuggerLocation> CurrentDebuggerLocation);

public sealed class DebugMode(DebugModeSnapshot snapshot) : AggregateRoot
{
    public DebugModeSnapshot CreateSnapshot() => snapshot;
}

public sealed record Breakpoint(BreakpointLocation Location);

public sealed record BreakpointLocation(Guid ComponentUId);

/// <summary>
/// Where the debugger stands.
/// </summary>
public sealed record DebuggerLocation;
