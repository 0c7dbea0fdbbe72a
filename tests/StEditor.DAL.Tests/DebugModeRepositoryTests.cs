/*
 * Tests a debug-mode repository that holds at most one session. A second create without a reset
 * goes to the error handler, and an update runs its callback and forwards the events the update
 * recorded. A reset clears the session, and every query throws to the asker while no session
 * exists. Each test builds a fresh session with breakpoints First, Second, First and possible
 * locations Second, First, so filtering is checked against duplicates and order.
 */
using FunctionalProgramming;
using StEditor.Application.Domain.DebugMode;
using StEditor.Application.Messages;
using StEditor.Application.Messages.DebugModeRepository;

namespace StEditor.DAL.Tests;

public sealed class DebugModeRepositoryTests
{
    /// <summary>
    /// Static, so every session built in a test names the same two components.
    /// </summary>
    private static readonly Guid First = Guid.NewGuid();
    private static readonly Guid Second = Guid.NewGuid();
    /// <summary>
    /// One shared instance lets Assert.Same tell whether the stored session is still the first one.
    /// </summary>
    private static readonly DebuggerLocation Current = new();

    private readonly Recorder _errors = new();
    private readonly Recorder _events = new();
    private readonly DebugModeRepository _repository;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with an empty repository;
    /// _errors serves as both error handler and log agent.
    /// </summary>
    public DebugModeRepositoryTests() => _repository = new DebugModeRepository(_errors, _errors);

    private static DebugModeSnapshot Session(Option<DebuggerLocation> current) => new(
        new[] { new Breakpoint(new(First)), new Breakpoint(new(Second)), new Breakpoint(new(First)) }.ToFList(),
        new[] { new BreakpointLocation(Second), new BreakpointLocation(First) }.ToFList(),
        current);

    private Task Create(Option<DebuggerLocation> current) => _repository.Send(new CreateDebugMode(new DebugMode(Session(current))));

    [Fact]
    public async Task CreateDebugMode_KeepsTheSession_ThatLoadBreakpointsAnswersWhole()
    {
        await Create(Current);

        // Breakpoint is a record, so a freshly built session's breakpoints compare equal element
        // by element.
        Assert.Equal(Session(Current).Breakpoints, await _repository.Ask<FList<Breakpoint>>(new LoadBreakpoints()));
        Assert.Empty(_errors.Messages);
    }

    [Fact]
    public async Task CreateDebugMode_ASecondTimeWithoutAReset_IsRefused()
    {
        await Create(Current);
        // Sent, not asked, so the refusal reaches the error handler instead of throwing here.
        await _repository.Send(new CreateDebugMode(new DebugMode(Session(Prelude.None))));

        Assert.IsType<InvalidOperationException>(Assert.Single(_errors.Messages));
        Assert.Same(Current, (await _repository.Ask<Option<DebuggerLocation>>(new LoadDebuggerLocation())).Unwrap());
    }

    [Fact]
    public async Task UpdateDebugMode_RunsTheUpdate_ForwardsItsEvents_ThenOnSuccess()
    {
        await Create(Current);
        var succeeded = false;

        // The update records one event, the handler forwards it to _events, and OnSuccess sets the
        // flag through Task.FromResult of the assignment, which fits Func<Task>.
        await _repository.Send(new UpdateDebugMode(
            debugMode => debugMode.RecordEvent("stepped"),
            new AgentModel.DomainEventHandler(_events),
            () => Task.FromResult(succeeded = true),
            ex => _errors.Send(ex)));

        Assert.True(succeeded);
        Assert.Equal(["stepped"], _events.Messages);
        Assert.Empty(_errors.Messages);
    }

    [Fact]
    public async Task UpdateDebugMode_WithNoSession_ReachesOnFailure()
    {
        var succeeded = false;

        // With no session the update must not run OnSuccess; OnFailure passes the exception to
        // _errors so that it can be checked.
        await _repository.Send(new UpdateDebugMode(_ => { }, Prelude.None, () => Task.FromResult(succeeded = true), ex => _errors.Send(ex)));

        Assert.False(succeeded);
        Assert.IsType<InvalidOperationException>(Assert.Single(_errors.Messages));
    }

    [Fact]
    public async Task ResetRepository_DropsTheSession_SoANewCreateWorks_ThenOnReseted()
    {
        await Create(Current);
        var reseted = false;

        await _repository.Send(new ResetRepository(() => Task.FromResult(reseted = true)));
        // Between the reset and the new create, a query finds no session and throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repository.Ask<FList<Breakpoint>>(new LoadBreakpoints()));
        await Create(Prelude.None);

        Assert.True(reseted);
        Assert.Empty(_errors.Messages);
        Assert.Equal(3, (await _repository.Ask<FList<Breakpoint>>(new LoadBreakpoints())).Count());
    }

    [Fact]
    public async Task LoadBreakpointsByComponentUId_AnswersOnlyThatComponentsBreakpoints()
    {
        await Create(Current);

        var breakpoints = await _repository.Ask<FList<Breakpoint>>(new LoadBreakpointsByComponentUId(First));

        // Both First breakpoints come back: filtering keeps duplicates and their order.
        Assert.Equal([new Breakpoint(new(First)), new Breakpoint(new(First))], breakpoints);
    }

    [Fact]
    public async Task LoadPossibleLocationsByComponentUId_AnswersOnlyThatComponentsLocations()
    {
        await Create(Current);

        var locations = await _repository.Ask<FList<BreakpointLocation>>(new LoadPossibleLocationsByComponentUId(Second));

        Assert.Equal([new BreakpointLocation(Second)], locations);
    }

    [Fact]
    public async Task LoadDebuggerLocation_AnswersTheCurrentLocation_OrNoneWhenTheSessionHasNone()
    {
        await Create(Current);
        Assert.Same(Current, (await _repository.Ask<Option<DebuggerLocation>>(new LoadDebuggerLocation())).Unwrap());

        await _repository.Send(new ResetRepository());
        await Create(Prelude.None);
        var none = await _repository.Ask<Option<DebuggerLocation>>(new LoadDebuggerLocation());

        // Match maps None to null, so a null result shows the new session has no location.
        Assert.Null(none.Match(location => location, () => null));
    }

    [Fact]
    public async Task EveryQuery_WithNoSession_ThrowsToTheAsker()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repository.Ask<FList<Breakpoint>>(new LoadBreakpoints()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repository.Ask<FList<Breakpoint>>(new LoadBreakpointsByComponentUId(First)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repository.Ask<FList<BreakpointLocation>>(new LoadPossibleLocationsByComponentUId(First)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repository.Ask<Option<DebuggerLocation>>(new LoadDebuggerLocation()));
    }
}
