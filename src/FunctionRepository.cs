/*
 * Keeps functions in memory as snapshots keyed by their unique id and answers agent messages that
 * create, update, remove, reset and look them up. Each stored function has an event stream named
 * after its unique id: create opens it, and remove and reset drop it. Remove and reset also ask
 * the serializer to delete saved files. Lookups and updates find a snapshot by component id and
 * rebuild a Function from it, and an update stores a fresh snapshot afterwards.
 */
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using FunctionalProgramming;
using StEditor.Application.Domain.Events;
using StEditor.Application.Domain.Function;
using StEditor.Application.Messages;
using StEditor.Application.Messages.FunctionRepository;
using StEditor.DAL.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static FunctionalProgramming.Prelude;

namespace StEditor.DAL;

internal sealed class FunctionRepository : RepositoryAgent<Function, Guid>
{
    private readonly IEventStore _eventStore; 
    private readonly IAgent<ISerializerMessage> _serializer;
    private readonly IAgent<Exception> _errorHandler;
    /// <summary>
    /// Keyed by unique id, while most messages address a function by component id, so those lookups
    /// scan every value.
    /// </summary>
    private readonly Dictionary<Guid, FunctionSnapshot> _functions = [];

    public FunctionRepository(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logger,
        IEventStore eventStore,
        IAgent<ISerializerMessage> serializer) : base(errorHandler, logger)
    {
        _eventStore = eventStore;
        _serializer = serializer;
        _errorHandler = errorHandler;

        // Handlers registered as ask handlers return a value to the sender, while the others
        // return only a Task.
        RegisterAskHandler<LoadComponentByComponentUId, Function?>(Handle);
        RegisterHandler<ResetRepository>(Handle);
        RegisterHandler<CreateFunction>(Handle);
        RegisterHandler<RemoveComponentByComponentUId>(Handle);
        RegisterHandler<UpdateFunctionByComponentUId>(Handle);
        RegisterAskHandler<LoadComponentUIdsByName, FList<Guid>>(Handle);
        RegisterAskHandler<LoadAllComponentUIds, FList<Guid>>(Handle);
    }

    private async Task Handle(CreateFunction c)
    {
        // A second create with the same unique id throws before anything is stored or any stream
        // is created.
        if (_functions.ContainsKey(c.Function.UniqueId))
            throw new InvalidOperationException();

        var snapshot = c.Function.CreateSnapshot();

        _functions.Add(c.Function.UniqueId, snapshot);

        // The snapshot is already stored at this point, so a failing stream creation leaves the
        // function in the dictionary.
        await _eventStore.Send(new CreateEventStream(StreamNameFrom(c.Function.UniqueId)));

        if (c.Handler is not null)
            await c.Handler.SendAllRecordedEvents(c.Function);

        await c.OnSuccess(snapshot);
    }

    /// <summary>
    /// All steps run inside TryCatch. No match, more than one match (SingleOrDefault throws) or a
    /// throwing update all reach OnFailure, which gives the exception to the caller's failure
    /// callback or, when there is none, to the error handler. On success the new snapshot replaces
    /// the old one under the unique id, then recorded events go to the optional handler and the
    /// optional success callback runs.
    /// </summary>
    private Task Handle(UpdateFunctionByComponentUId c) =>
        TryCatch(
                () =>
                    _functions.Values
                        .SingleOrDefault(item => item.FunctionComponentUId == c.ComponentUId)
                        .AsOption()
                        .ThrowIfNone<InvalidOperationException>()
                        .Map(Function.FromSnapshot)
                        .Tap(c.Update)
                        .Unwrap()
            )
            .Tap(function => _functions[function.UniqueId] = function.CreateSnapshot())
            .Tap(function => c.Handler.AsOption().Tap(h => h.SendAllRecordedEvents(function)))
            .Tap(_ => c.OnSuccess.AsOption().Tap(func => func()))
            .OnFailure(ex => c.OnFailure.AsOption().IfNone(() => _errorHandler.Send(ex)).Tap(func => func(ex)))
            .Ignore();

    /// <summary>
    /// The name match ignores case, so "Pump" and "PUMP" both match. Several functions can share a
    /// name, and an empty list means none matched.
    /// </summary>
    private FList<Guid> Handle(LoadComponentUIdsByName c) =>
        _functions.Values.Where(f => string.Equals(f.Name.Value, c.ProgramName, StringComparison.OrdinalIgnoreCase))
            .Select(f => f.FunctionComponentUId).ToFList();

    /// <summary>
    /// Unlike the update, this throws InvalidOperationException directly when there is no match or
    /// more than one match.
    /// </summary>
    private Task Handle(RemoveComponentByComponentUId c)
    {
        var f = _functions.Values.SingleOrDefault(function => function.FunctionComponentUId == c.ComponentUId)
                ?? throw new InvalidOperationException();

        // The entry leaves the dictionary first; the three sends then run concurrently and are
        // awaited together.
        _functions.Remove(f.UniqueId);

        return Task.WhenAll(
            _serializer.Send(new RemoveFunctionFiles(f.Name.FileName, f.UniqueId)),
            c.Handler.Send(new FunctionRemoved(c.ComponentUId, f.Name.Value)),
            _eventStore.Send(new RemoveEventStream(StreamNameFrom(f.UniqueId)))
        );
    }

    /// <summary>
    /// Each stream removal is awaited before the next entry. Then the serializer clears all saved
    /// functions, and the optional reset callback runs last.
    /// </summary>
    private async Task Handle(ResetRepository c)
    {
        foreach (var f in _functions)
        {
            _functions.Remove(f.Key);

            await _eventStore.Send(new RemoveEventStream(StreamNameFrom(f.Key)));
        }

        await _serializer.Send(new ResetSavedFunctions());

        await c.OnReseted
            .Tap(func => func())
            .Ignore();
    }

    private Function? Handle(LoadComponentByComponentUId c)
    {
        // FirstOrDefault returns the first match when component ids repeat, rather than throwing,
        // and yields null when nothing matches.
        var function =
            _functions.Values.FirstOrDefault(item => item.FunctionComponentUId == c.ComponentUId);

        return function is null
            ? null
            : Function.FromSnapshot(function);
    }

    private FList<Guid> Handle(LoadAllComponentUIds c) =>
        _functions.Select(f => f.Value.FunctionComponentUId).ToFList();

    /// <summary>
    /// The GUID in its default hyphenated 36-character form, shared by create, remove and reset so
    /// they address the same stream.
    /// </summary>
    private static string StreamNameFrom(Guid id) => id.ToString();
}
