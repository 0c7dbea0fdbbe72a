/*
 * Keeps programs in memory as snapshots keyed by their unique id and answers agent messages that
 * create, update, remove, reset and look them up. Each program has an event stream named after its
 * unique id, opened on create and dropped on remove and reset, which also ask the serializer to
 * delete saved files. Two update messages, one addressed by component id and one by unique id,
 * locate a snapshot and hand it to a shared Update. Update rebuilds the Program, applies the
 * change and stores a fresh snapshot.
 */
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using FunctionalProgramming;
using StEditor.Application.Domain.Events;
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Messages;
using StEditor.Application.Messages.ProgramCodeRepository;
using StEditor.DAL.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static FunctionalProgramming.Prelude;

namespace StEditor.DAL;

internal partial class ProgramRepository : RepositoryAgent<Program, Guid>
{
    private readonly IEventStore _eventStore;
    private readonly IAgent<ISerializerMessage> _serializer;
    private readonly IAgent<Exception> _errorHandler;
    /// <summary>
    /// Keyed by unique id; component-id lookups scan every value.
    /// </summary>
    private readonly Dictionary<Guid, ProgramSnapshot> _programCodes = [];

    public ProgramRepository(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logger,
        IEventStore eventStore,
        IAgent<ISerializerMessage> serializer) : base(errorHandler, logger)
    {
        _eventStore = eventStore;
        _serializer = serializer;
        _errorHandler = errorHandler;

        RegisterAskHandler<LoadComponentByComponentUId, Program?>(Handle);
        RegisterHandler<ResetRepository>(Handle);
        RegisterHandler<RemoveComponentByComponentUId>(Handle);
        RegisterHandler<UpdateProgramByUniqueId>(Handle);
        RegisterHandler<UpdateProgramByComponentUId>(Handle);
        RegisterHandler<CreateProgram>(Handle);
        RegisterAskHandler<LoadAllComponentUIds, FList<Guid>>(Handle);
        RegisterAskHandler<LoadComponentUIdsByName, FList<Guid>>(Handle);
        RegisterAskHandler<LoadAllPrograms, ProgramSnapshot[]>(Handle);
    }

    private async Task Handle(CreateProgram c)
    {
        // A duplicate unique id throws before any state changes.
        if (_programCodes.ContainsKey(c.Program.UniqueId))
            throw new InvalidOperationException();

        var snapshot = c.Program.CreateSnapshot();
        
        _programCodes.Add(c.Program.UniqueId, snapshot);

        // The snapshot is stored before the stream exists, so a failing stream creation leaves it
        // in the dictionary.
        await _eventStore.Send(new CreateEventStream(StreamNameFrom(c.Program.UniqueId)));

        if (c.Handler is not null)
            await c.Handler.SendAllRecordedEvents(c.Program);

        await c.OnSuccess(snapshot);
    }

    /// <summary>
    /// FirstOrDefault picks the first program when component ids repeat, where remove would throw
    /// instead.
    /// </summary>
    private Task Handle(UpdateProgramByComponentUId c) =>
        Update(_programCodes.Values.FirstOrDefault(item => item.ProgramComponentUId == c.ComponentUId),
            c.Update, c.Handler, c.OnSuccess, c.OnFailure);

    /// <summary>
    /// A missing unique id yields null, which Update turns into a failure rather than an exception
    /// to the sender.
    /// </summary>
    private Task Handle(UpdateProgramByUniqueId c) =>
        Update(_programCodes.GetValueOrDefault(c.ProgramCodeUId),
            c.Update, c.Handler, c.OnSuccess, c.OnFailure);

    private Task Handle(RemoveComponentByComponentUId c)
    {
        // Throws InvalidOperationException directly when nothing matches or more than one snapshot
        // matches.
        var programCode = _programCodes.Values.SingleOrDefault(programCode => programCode.ProgramComponentUId == c.ComponentUId)
                ?? throw new InvalidOperationException();

        _programCodes.Remove(programCode.UniqueId);

        // The serializer, handler and event store calls run concurrently; this task completes when
        // all three do. The event carries the component id, the unique id and the name, read from
        // the snapshot before it is discarded.
        return Task.WhenAll(
            _serializer.Send(new RemoveProgramFiles(programCode.Name.FileName, programCode.UniqueId)),
            c.Handler.Send(new ProgramRemoved(c.ComponentUId, programCode.UniqueId, programCode.Name.Value)),
            _eventStore.Send(new RemoveEventStream(StreamNameFrom(programCode.UniqueId)))
        );
    }

    private async Task Handle(ResetRepository c)
    {
        // Each stream removal is awaited in turn before the serializer resets saved programs and
        // the optional callback runs.
        foreach (var item in _programCodes)
        {
            _programCodes.Remove(item.Key);

            await _eventStore.Send(new RemoveEventStream(StreamNameFrom(item.Key)));
        }

        await _serializer.Send(new ResetSavedPrograms(null));

        await c.OnReseted
            .Tap(func => func())
            .Ignore();
    }

    private Program? Handle(LoadComponentByComponentUId c)
    {
        var programCode =
            _programCodes.Values.FirstOrDefault(item => item.ProgramComponentUId == c.ComponentUId);

        // Returns null when no snapshot has the component id, otherwise a new Program built from
        // the snapshot.
        return programCode is null
            ? null
            : Program.FromSnapshot(programCode);
    }

    /// <summary>
    /// The name comparison ignores case, and several programs may share one name.
    /// </summary>
    private FList<Guid> Handle(LoadComponentUIdsByName c) =>
        _programCodes.Values.Where(p => string.Equals(p.Name.Value, c.ProgramName, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.ProgramComponentUId).ToFList();

    /// <summary>
    /// Shared by both update messages; only the snapshot lookup differs between them.
    /// </summary>
    private Task Update(
        ProgramSnapshot? snapshot,
        Func<Program, Task> update,
        DomainEventHandler handler,
        Func<Task>? onSuccess = null,
        Func<Exception, Task>? onFailure = null) =>
        TryCatch(
            () => Prelude
                .Some(Program.FromSnapshot(snapshot ?? throw new InvalidOperationException()))
                .Tap(update)
                .Unwrap())
            .Tap(programCode => _programCodes[programCode.UniqueId] = programCode.CreateSnapshot())
            .Tap(programCode => handler.AsOption().Tap(h => h.SendAllRecordedEvents(programCode)))
            .Tap(_ => onSuccess.AsOption().Tap(func => func()))
            .OnFailure(ex => onFailure.AsOption().IfNone(() => _errorHandler.Send(ex)).Tap(func => func(ex)))
            .Ignore();

    private FList<Guid> Handle(LoadAllComponentUIds c) =>
       _programCodes.Select(prg => prg.Value.ProgramComponentUId).ToFList();

    /// <summary>
    /// The GUID in its default hyphenated form, used as the stream name by create, remove and
    /// reset.
    /// </summary>
    private static string StreamNameFrom(Guid id) => id.ToString();
}
