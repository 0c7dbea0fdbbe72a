/*
 * Drives ProgramRepository through its messages over a per-test Wiring and checks the effects on
 * the event store, the serializer and the error and event lists. The Create helper sends
 * CreateProgram and returns the snapshot passed to the completion callback, or null when the
 * create is refused. Load asks for a program by its component id and yields null for an unknown
 * one. Besides the component-id routes, programs can also be updated through their UniqueId and
 * listed as whole snapshots through LoadAllPrograms.
 */
using StEditor.Application.Domain;
using StEditor.Application.Domain.Events;
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Messages;
using StEditor.Application.Messages.ProgramCodeRepository;

namespace StEditor.DAL.Tests;

public sealed class ProgramRepositoryTests : IDisposable
{
    private readonly Wiring _wiring = new();
    private readonly ProgramRepository _repository;

    /// <summary>
    /// Both of the first two arguments are _wiring.Errors, so errors from either route are counted
    /// in one list.
    /// </summary>
    public ProgramRepositoryTests() =>
        _repository = new ProgramRepository(_wiring.Errors, _wiring.Errors, _wiring.EventStore, _wiring.Serializer);

    public void Dispose() => _wiring.Dispose();

    /// <summary>
    /// Builds a program with fresh unique and component ids, a Name whose file path lies in the
    /// wiring folder, and an empty variable list.
    /// </summary>
    private Program NewProgram(string name = "Main") =>
        Program.FromSnapshot(new ProgramSnapshot(Guid.NewGuid(), new Name(name, Path.Combine(_wiring.Folder, name)), Guid.NewGuid(), []));

    /// <summary>
    /// Yields null when the completion callback never runs, which is how a refused create shows up
    /// here.
    /// </summary>
    private async Task<ProgramSnapshot> Create(Program program)
    {
        ProgramSnapshot? stored = null;
        await _repository.Send(new CreateProgram(program, _wiring.Handler, snapshot => Task.FromResult(stored = snapshot)));
        return stored!;
    }

    private Task<Program?> Load(Guid componentUId) => _repository.Ask<Program?>(new LoadComponentByComponentUId(componentUId));

    [Fact]
    public async Task CreateProgram_StoresTheSnapshot_OpensItsStream_AndForwardsRecordedEvents()
    {
        var program = NewProgram();
        // Two events are recorded before creation, and both must come through in this order.
        program.RecordEvent("created");
        program.RecordEvent("named");

        var stored = await Create(program);

        Assert.Equal(program.CreateSnapshot(), stored);
        // The stream exists but is still empty right after creation.
        Assert.Empty(_wiring.EventStore.ReadStream(program.UniqueId.ToString())!);
        Assert.Equal(["created", "named"], _wiring.Events.Messages);
        Assert.Empty(_wiring.Errors.Messages);
    }

    [Fact]
    public async Task CreateProgram_WithARepeatedUniqueId_IsRefused()
    {
        var program = NewProgram();
        await Create(program);

        // Sending the same program object again repeats its UniqueId. The create is refused: no
        // snapshot comes back and exactly one InvalidOperationException is reported.
        Assert.Null(await Create(program));
        Assert.IsType<InvalidOperationException>(Assert.Single(_wiring.Errors.Messages));
    }

    [Fact]
    public async Task LoadComponentByComponentUId_RebuildsTheStoredProgram_OrGivesNull()
    {
        var stored = await Create(NewProgram());

        Assert.Equal(stored, (await Load(stored.ProgramComponentUId))!.CreateSnapshot());
        Assert.Null(await Load(Guid.NewGuid()));
    }

    [Fact]
    public async Task UpdateByComponentUIdOrUniqueId_RunsTheUpdate_ForwardsItsEvents_ThenOnSuccess()
    {
        var stored = await Create(NewProgram());
        var succeeded = 0;
        // Records the program's UniqueId as an event on a pool thread. Both update routes below
        // use it.
        Task Update(Program program) => Task.Run(() => program.RecordEvent(program.UniqueId));

        await _repository.Send(new UpdateProgramByComponentUId(
            stored.ProgramComponentUId, Update, _wiring.Handler, () => Task.FromResult(++succeeded)));
        // Reaches the same program through its UniqueId rather than its component id, so the same
        // id is recorded twice.
        await _repository.Send(new UpdateProgramByUniqueId(
            stored.UniqueId, Update, _wiring.Handler, () => Task.FromResult(++succeeded)));

        Assert.Equal(2, succeeded);
        Assert.Equal([stored.UniqueId, stored.UniqueId], _wiring.Events.Messages);
        // Recording events leaves the stored snapshot unchanged, so the reloaded program still
        // equals the one created.
        Assert.Equal(stored, (await Load(stored.ProgramComponentUId))!.CreateSnapshot());
    }

    [Fact]
    public async Task Update_OfAnUnknownId_ReachesOnFailure_OrTheErrorHandlerWithoutOne()
    {
        var failures = new Recorder();
        Task Update(Program _) => Task.CompletedTask;

        // Both routes that pass OnFailure report the unknown id to it. The third call passes none,
        // so its error goes to the handler, giving two and one.
        await _repository.Send(new UpdateProgramByComponentUId(Guid.NewGuid(), Update, _wiring.Handler, OnFailure: failures.Send));
        await _repository.Send(new UpdateProgramByUniqueId(Guid.NewGuid(), Update, _wiring.Handler, OnFailure: failures.Send));
        await _repository.Send(new UpdateProgramByUniqueId(Guid.NewGuid(), Update, _wiring.Handler));

        Assert.Equal(2, failures.Messages.OfType<InvalidOperationException>().Count());
        Assert.IsType<InvalidOperationException>(Assert.Single(_wiring.Errors.Messages));
    }

    [Fact]
    public async Task RemoveComponentByComponentUId_DeletesTheFile_SendsProgramRemoved_AndDropsTheStream()
    {
        var stored = await Create(NewProgram());
        // The .st file is written by hand next to Name.FileName so removal has a file to delete.
        var sourceFile = stored.Name.FileName + ".st";
        File.WriteAllText(sourceFile, "PROGRAM Main END_PROGRAM");

        await _repository.Send(new RemoveComponentByComponentUId(stored.ProgramComponentUId, _wiring.Handler));

        Assert.False(File.Exists(sourceFile));
        // ProgramRemoved carries the component id, the UniqueId and the name. It is the only event
        // because nothing was recorded before creation.
        Assert.Equal([new ProgramRemoved(stored.ProgramComponentUId, stored.UniqueId, "Main")], _wiring.Events.Messages);
        Assert.Null(_wiring.EventStore.ReadStream(stored.UniqueId.ToString()));
        Assert.Null(await Load(stored.ProgramComponentUId));
    }

    [Fact]
    public async Task RemoveComponentByComponentUId_OfAnUnknownComponent_GoesToTheErrorHandler()
    {
        await _repository.Send(new RemoveComponentByComponentUId(Guid.NewGuid(), _wiring.Handler));

        Assert.IsType<InvalidOperationException>(Assert.Single(_wiring.Errors.Messages));
        Assert.Empty(_wiring.Events.Messages);
    }

    [Fact]
    public async Task ResetRepository_RemovesEveryProgramAndStream_AndResetsSavedPrograms_ThenOnReseted()
    {
        var first = await Create(NewProgram());
        var second = await Create(NewProgram("Other"));
        // Only the first program is serialized, so the saved-state check uses it while the stream
        // check uses the second.
        await _wiring.Serializer.Send(new SerializeProgram(first, first.Name.FileName, "PROGRAM Main END_PROGRAM"));
        var reseted = false;

        // reseted = true inside Task.FromResult both sets the flag and gives the callback its
        // Task.
        await _repository.Send(new ResetRepository(() => Task.FromResult(reseted = true)));

        Assert.True(reseted);
        Assert.Empty(await _repository.Ask<ProgramSnapshot[]>(new LoadAllPrograms()));
        Assert.Null(_wiring.EventStore.ReadStream(second.UniqueId.ToString()));
        Assert.False(await _wiring.Serializer.Ask<bool>(new HasProgramBeenSaved(first)));
    }

    [Fact]
    public async Task LoadComponentUIdsByName_FindsEveryProgramOfThatName_InAnyCase()
    {
        var main = await Create(NewProgram("Main"));
        var upper = await Create(NewProgram("MAIN"));
        await Create(NewProgram("Other"));

        // Matching ignores case: "Main" and "MAIN" both match "main", "Other" does not.
        var found = await _repository.Ask<FunctionalProgramming.FList<Guid>>(new LoadComponentUIdsByName("main"));

        Assert.Equal(new[] { main.ProgramComponentUId, upper.ProgramComponentUId }.Order(), found.Order());
    }

    [Fact]
    public async Task LoadAllComponentUIds_ListsEveryProgram()
    {
        var first = await Create(NewProgram());
        var second = await Create(NewProgram("Other"));

        var found = await _repository.Ask<FunctionalProgramming.FList<Guid>>(new LoadAllComponentUIds());

        Assert.Equal(new[] { first.ProgramComponentUId, second.ProgramComponentUId }.Order(), found.Order());
    }

    [Fact]
    public async Task LoadAllPrograms_GivesEveryStoredSnapshot()
    {
        var first = await Create(NewProgram());
        var second = await Create(NewProgram("Other"));

        var found = await _repository.Ask<ProgramSnapshot[]>(new LoadAllPrograms());

        // OrderBy on snapshot == second puts false before true, so the first program comes before
        // the second whatever order the repository returns them in.
        Assert.Equal([first, second], found.OrderBy(snapshot => snapshot == second));
    }
}
