/*
 * Runs the function repository and the function-block repository through the same operation in
 * each test, and asserts the two outcomes side by side. Both repositories are built over one
 * Wiring, so they share an event store, a serializer, an error list and an event list. Counts such
 * as two refused creations are therefore one failure from each repository. The CreateFunction and
 * CreateFunctionBlock helpers build a component from a fresh snapshot, record its name as a
 * pending event, send the create message and return the snapshot that reaches the completion
 * callback. In tests that create components, the event list therefore begins with their names.
 */
using FunctionalProgramming;
using StEditor.Application.Domain;
using StEditor.Application.Domain.Events;
using StEditor.Application.Domain.Function;
using StEditor.Application.Domain.FunctionBlock;
using StEditor.Application.Messages;
using StEditor.Application.Messages.FunctionBlockRepository;
using StEditor.Application.Messages.FunctionRepository;

namespace StEditor.DAL.Tests;

/// <summary>
/// Each job of the function repository beside the same job of the function-block repository.
/// </summary>
public sealed class FunctionRepositoryTests : IDisposable
{
    /// <summary>
    /// Shared by both repositories and disposed with the test class. xUnit builds a fresh instance
    /// for each test, so no test sees components left by another.
    /// </summary>
    private readonly Wiring _wiring = new();
    private readonly FunctionRepository _functions;
    private readonly FunctionBlockRepository _functionBlocks;

    public FunctionRepositoryTests()
    {
        // Both of the first two arguments are _wiring.Errors, so whatever either repository
        // reports through either of them is counted in _wiring.Errors.Messages.
        _functions = new FunctionRepository(_wiring.Errors, _wiring.Errors, _wiring.EventStore, _wiring.Serializer);
        _functionBlocks = new FunctionBlockRepository(_wiring.Errors, _wiring.Errors, _wiring.EventStore, _wiring.Serializer);
    }

    public void Dispose() => _wiring.Dispose();

    /// <summary>
    /// The second argument becomes Name.FileName. It lies inside the wiring folder, so the source
    /// paths built from it (FileName plus ".st") stay under _wiring.Folder, which is what the
    /// removal test checks for emptiness.
    /// </summary>
    private Name NewName(string name) => new(name, Path.Combine(_wiring.Folder, name));

    /// <summary>
    /// Returns the snapshot handed to the completion callback, or null when that callback never
    /// runs, as happens when the create is refused. Passing uniqueId lets a test reuse an existing
    /// id on purpose.
    /// </summary>
    private async Task<FunctionSnapshot> CreateFunction(string name, Guid? uniqueId = null)
    {
        var function = Function.FromSnapshot(new FunctionSnapshot(uniqueId ?? Guid.NewGuid(), NewName(name), Guid.NewGuid()));
        function.RecordEvent(name);
        FunctionSnapshot? stored = null;
        // Task.FromResult(stored = snapshot) both captures the snapshot and gives the callback the
        // Task it has to return.
        await _functions.Send(new CreateFunction(function, _wiring.Handler, snapshot => Task.FromResult(stored = snapshot)));
        return stored!;
    }

    /// <summary>
    /// Same as CreateFunction but for function blocks, including the null result when the create is
    /// refused.
    /// </summary>
    private async Task<FunctionBlockSnapshot> CreateFunctionBlock(string name, Guid? uniqueId = null)
    {
        var functionBlock = FunctionBlock.FromSnapshot(new FunctionBlockSnapshot(uniqueId ?? Guid.NewGuid(), NewName(name), Guid.NewGuid()));
        functionBlock.RecordEvent(name);
        FunctionBlockSnapshot? stored = null;
        await _functionBlocks.Send(new CreateFunctionBlock(functionBlock, _wiring.Handler, snapshot => Task.FromResult(stored = snapshot)));
        return stored!;
    }

    [Fact]
    public async Task Create_StoresTheSnapshot_OpensItsStream_AndForwardsRecordedEvents()
    {
        var function = await CreateFunction("Add");
        var functionBlock = await CreateFunctionBlock("Valve");

        // A newly created component has an event stream keyed by its UniqueId that exists but is
        // empty. ReadStream gives null only once the stream has been dropped, as the removal and
        // reset tests check.
        Assert.Empty(_wiring.EventStore.ReadStream(function.UniqueId.ToString())!);
        Assert.Empty(_wiring.EventStore.ReadStream(functionBlock.UniqueId.ToString())!);
        // Only the events recorded before creation reach the event list, in the order the
        // components were created.
        Assert.Equal(["Add", "Valve"], _wiring.Events.Messages);
    }

    [Fact]
    public async Task Create_WithARepeatedUniqueId_IsRefused()
    {
        var function = await CreateFunction("Add");
        var functionBlock = await CreateFunctionBlock("Valve");

        // Reusing an existing UniqueId keeps the completion callback from running, so each helper
        // yields null and each repository reports one InvalidOperationException.
        Assert.Null(await CreateFunction("Other", function.UniqueId));
        Assert.Null(await CreateFunctionBlock("Other", functionBlock.UniqueId));
        Assert.Equal(2, _wiring.Errors.Messages.OfType<InvalidOperationException>().Count());
        // The first component still loads with its own name, so the refused create did not
        // overwrite it.
        Assert.Equal("Add", (await _functions.Ask<Function?>(new LoadComponentByComponentUId(function.FunctionComponentUId)))!.CreateSnapshot().Name.Value);
    }

    [Fact]
    public async Task LoadComponentByComponentUId_RebuildsTheStoredOne_OrGivesNull()
    {
        var function = await CreateFunction("Add");
        var functionBlock = await CreateFunctionBlock("Valve");

        // Snapshots are records, so the rebuilt snapshot is compared field by field with the
        // stored one. An unknown component id yields null rather than an error.
        Assert.Equal(function, (await _functions.Ask<Function?>(new LoadComponentByComponentUId(function.FunctionComponentUId)))!.CreateSnapshot());
        Assert.Equal(functionBlock, (await _functionBlocks.Ask<FunctionBlock?>(new LoadComponentByComponentUId(functionBlock.FunctionBlockComponentUId)))!.CreateSnapshot());
        Assert.Null(await _functions.Ask<Function?>(new LoadComponentByComponentUId(Guid.NewGuid())));
        Assert.Null(await _functionBlocks.Ask<FunctionBlock?>(new LoadComponentByComponentUId(Guid.NewGuid())));
    }

    [Fact]
    public async Task UpdateByComponentUId_RunsTheUpdate_ForwardsItsEvents_ThenOnSuccess()
    {
        var function = await CreateFunction("Add");
        var functionBlock = await CreateFunctionBlock("Valve");
        var succeeded = 0;
        // Succeed yields before counting. The count is only certain to be two at the assertion if
        // the repository awaits OnSuccess instead of merely starting it.
        async Task Succeed()
        {
            await Task.Yield();
            succeeded++;
        }

        // The update records the component's UniqueId as an event from a pool thread. The event
        // check below shows it was forwarded after the update task completed.
        await _functions.Send(new UpdateFunctionByComponentUId(
            function.FunctionComponentUId,
            updated => Task.Run(() => updated.RecordEvent(updated.UniqueId)),
            _wiring.Handler,
            Succeed));
        await _functionBlocks.Send(new UpdateFunctionBlockByComponentUId(
            functionBlock.FunctionBlockComponentUId,
            updated => Task.Run(() => updated.RecordEvent(updated.UniqueId)),
            _wiring.Handler,
            Succeed));

        Assert.Equal(2, succeeded);
        // Order holds across both repositories: the two creation names first, then the two update
        // ids.
        Assert.Equal(["Add", "Valve", function.UniqueId, functionBlock.UniqueId], _wiring.Events.Messages);
    }

    [Fact]
    public async Task UpdateByComponentUId_OfAnUnknownComponent_ReachesOnFailure_OrTheErrorHandlerWithoutOne()
    {
        var failures = new Recorder();

        // With OnFailure given, the unknown-component InvalidOperationException goes to that
        // callback.
        await _functions.Send(new UpdateFunctionByComponentUId(Guid.NewGuid(), _ => Task.CompletedTask, _wiring.Handler, OnFailure: failures.Send));
        await _functionBlocks.Send(new UpdateFunctionBlockByComponentUId(Guid.NewGuid(), _ => Task.CompletedTask, _wiring.Handler, OnFailure: failures.Send));
        // Without OnFailure, the same error goes to the error handler instead, so each list ends
        // up with exactly two.
        await _functions.Send(new UpdateFunctionByComponentUId(Guid.NewGuid(), _ => Task.CompletedTask, _wiring.Handler));
        await _functionBlocks.Send(new UpdateFunctionBlockByComponentUId(Guid.NewGuid(), _ => Task.CompletedTask, _wiring.Handler));

        Assert.Equal(2, failures.Messages.OfType<InvalidOperationException>().Count());
        Assert.Equal(2, _wiring.Errors.Messages.OfType<InvalidOperationException>().Count());
    }

    [Fact]
    public async Task RemoveComponentByComponentUId_DeletesTheFile_SendsTheRemovedEvent_AndDropsTheStream()
    {
        var function = await CreateFunction("Add");
        var functionBlock = await CreateFunctionBlock("Valve");
        // The .st files are written by hand beside each Name.FileName. This gives removal a file
        // to delete, so the empty-folder check below means something.
        File.WriteAllText(function.Name.FileName + ".st", "FUNCTION Add : INT END_FUNCTION");
        File.WriteAllText(functionBlock.Name.FileName + ".st", "FUNCTION_BLOCK Valve END_FUNCTION_BLOCK");

        await _functions.Send(new RemoveComponentByComponentUId(function.FunctionComponentUId, _wiring.Handler));
        await _functionBlocks.Send(new RemoveComponentByComponentUId(functionBlock.FunctionBlockComponentUId, _wiring.Handler));

        Assert.Empty(Directory.GetFiles(_wiring.Folder));
        // Removal appends a FunctionRemoved or FunctionBlockRemoved event carrying the component
        // id and name after the creation events. It also drops the stream, so ReadStream then
        // gives null.
        Assert.Equal(
            ["Add", "Valve", new FunctionRemoved(function.FunctionComponentUId, "Add"), new FunctionBlockRemoved(functionBlock.FunctionBlockComponentUId, "Valve")],
            _wiring.Events.Messages);
        Assert.Null(_wiring.EventStore.ReadStream(function.UniqueId.ToString()));
        Assert.Null(_wiring.EventStore.ReadStream(functionBlock.UniqueId.ToString()));
    }

    [Fact]
    public async Task RemoveComponentByComponentUId_OfAnUnknownComponent_GoesToTheErrorHandler()
    {
        // An unknown component id on removal reports one InvalidOperationException per repository
        // and publishes no event at all.
        await _functions.Send(new RemoveComponentByComponentUId(Guid.NewGuid(), _wiring.Handler));
        await _functionBlocks.Send(new RemoveComponentByComponentUId(Guid.NewGuid(), _wiring.Handler));

        Assert.Equal(2, _wiring.Errors.Messages.OfType<InvalidOperationException>().Count());
        Assert.Empty(_wiring.Events.Messages);
    }

    [Fact]
    public async Task ResetRepository_RemovesEveryOneAndItsStream_AndResetsSavedState_ThenOnReseted()
    {
        var function = await CreateFunction("Add");
        var functionBlock = await CreateFunctionBlock("Valve");
        // Serializing marks both snapshots as saved. The HasBeenSaved checks at the end can
        // therefore show that ResetRepository also cleared the serializer's saved state.
        await _wiring.Serializer.Send(new SerializeFunction(function, function.Name.FileName, "FUNCTION Add : INT END_FUNCTION"));
        await _wiring.Serializer.Send(new SerializeFunctionBlock(functionBlock, functionBlock.Name.FileName, "FUNCTION_BLOCK Valve END_FUNCTION_BLOCK"));
        var reseted = 0;

        // ++reseted inside Task.FromResult counts each callback run, so two resets that each call
        // back once give 2.
        await _functions.Send(new ResetRepository(() => Task.FromResult(++reseted)));
        await _functionBlocks.Send(new ResetRepository(() => Task.FromResult(++reseted)));

        Assert.Equal(2, reseted);
        // After the reset neither repository lists any component id, and both event streams are
        // gone.
        Assert.Empty(await _functions.Ask<FList<Guid>>(new LoadAllComponentUIds()));
        Assert.Empty(await _functionBlocks.Ask<FList<Guid>>(new LoadAllComponentUIds()));
        Assert.Null(_wiring.EventStore.ReadStream(function.UniqueId.ToString()));
        Assert.Null(_wiring.EventStore.ReadStream(functionBlock.UniqueId.ToString()));
        Assert.False(await _wiring.Serializer.Ask<bool>(new HasFunctionBeenSaved(function)));
        Assert.False(await _wiring.Serializer.Ask<bool>(new HasFunctionBlockBeenSaved(functionBlock)));
    }

    [Fact]
    public async Task LoadComponentUIdsByName_FindsEveryOneOfThatName_InAnyCase()
    {
        // "Add" and "ADD" both match the query "add", while "Other" matches neither query. This
        // shows the name match ignores case.
        var functions = new[] { await CreateFunction("Add"), await CreateFunction("ADD") };
        var functionBlocks = new[] { await CreateFunctionBlock("Valve"), await CreateFunctionBlock("VALVE") };
        await CreateFunction("Other");
        await CreateFunctionBlock("Other");

        // Both sides are sorted so the comparison ignores the order in which the repository
        // returns ids.
        Assert.Equal(
            functions.Select(f => f.FunctionComponentUId).Order(),
            (await _functions.Ask<FList<Guid>>(new LoadComponentUIdsByName("add"))).Order());
        Assert.Equal(
            functionBlocks.Select(fb => fb.FunctionBlockComponentUId).Order(),
            (await _functionBlocks.Ask<FList<Guid>>(new LoadComponentUIdsByName("valve"))).Order());
    }

    [Fact]
    public async Task LoadAllComponentUIds_ListsEveryOne()
    {
        // Each repository lists only its own kind, even though both share one event store and one
        // folder.
        var functions = new[] { await CreateFunction("Add"), await CreateFunction("Sub") };
        var functionBlocks = new[] { await CreateFunctionBlock("Valve"), await CreateFunctionBlock("Pump") };

        Assert.Equal(
            functions.Select(f => f.FunctionComponentUId).Order(),
            (await _functions.Ask<FList<Guid>>(new LoadAllComponentUIds())).Order());
        Assert.Equal(
            functionBlocks.Select(fb => fb.FunctionBlockComponentUId).Order(),
            (await _functionBlocks.Ask<FList<Guid>>(new LoadAllComponentUIds())).Order());
    }
}
