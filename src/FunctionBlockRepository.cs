/*
 * Keeps function block snapshots in memory, keyed by their unique id, while most commands and
 * lookups address blocks by component id and find them by scanning the values. Creating a block
 * stores its snapshot, opens an event stream named after the unique id, forwards the recorded
 * events and then reports success. Removing a block drops its snapshot, then concurrently deletes
 * its files through the serializer, announces FunctionBlockRemoved and removes its stream. Updates
 * rebuild the aggregate from its snapshot, apply the change and store a new snapshot. Reset clears
 * the streams, the saved files and the held snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using FunctionalProgramming;
using StEditor.Application.Domain.FunctionBlock;
using StEditor.Application.Domain.Events;
using StEditor.Application.Messages;
using StEditor.Application.Messages.FunctionBlockRepository;
using StEditor.DAL.Messages;
using static FunctionalProgramming.Prelude;

namespace StEditor.DAL;

using FunctionBlock = StEditor.Application.Domain.FunctionBlock.FunctionBlock;

internal sealed class FunctionBlockRepository : RepositoryAgent<FunctionBlock, Guid>
{
    #region Private Members

    private readonly IEventStore _eventStore;
    private readonly IAgent<ISerializerMessage> _serializer;
    /// <summary>
    /// Keyed by UniqueId, not by component id, so lookups by component id are linear scans over
    /// Values.
    /// </summary>
    private readonly Dictionary<Guid, FunctionBlockSnapshot> _functionBlocks = new Dictionary<Guid, FunctionBlockSnapshot>();
    private readonly IAgent<Exception> _errorHandler;

    #endregion

    public FunctionBlockRepository(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logger,
        IEventStore eventStore,
        IAgent<ISerializerMessage> serializer)
        : base(errorHandler, logger)
    {
        _eventStore = eventStore;
        _serializer = serializer;
        _errorHandler = errorHandler;
        RegisterAskHandler<LoadComponentByComponentUId, FunctionBlock>(Handle);
        RegisterHandler<ResetRepository>(Handle);
        RegisterHandler<CreateFunctionBlock>(Handle);
        RegisterHandler<RemoveComponentByComponentUId>(Handle);
        RegisterHandler<UpdateFunctionBlockByComponentUId>(Handle);
        RegisterAskHandler<LoadComponentUIdsByName, FList<Guid>>(Handle);
        RegisterAskHandler<LoadAllComponentUIds, FList<Guid>>(Handle);
    }

    #region Command Handling
    
    /// <summary>
    /// A duplicate UniqueId throws before any state changes, and the snapshot is stored before the
    /// event stream is created.
    /// </summary>
    private async Task Handle(CreateFunctionBlock c)
    {
        if (_functionBlocks.ContainsKey(c.FunctionBlock.UniqueId))
        {
            throw new InvalidOperationException();
        }

        var snapshot = c.FunctionBlock.CreateSnapshot();
        _functionBlocks.Add(c.FunctionBlock.UniqueId, snapshot);
        
        await _eventStore.Send(new CreateEventStream(StreamNameFrom(c.FunctionBlock.UniqueId)));

        if (c.Handler is not null)
        {
            await c.Handler.SendAllRecordedEvents(c.FunctionBlock);
        }

        await c.OnSuccess(snapshot);
    }

    /// <summary>
    /// SingleOrDefault throws if two snapshots share a component id, and no match becomes
    /// InvalidOperationException. Both happen inside TryCatch, so they reach c.OnFailure, or the
    /// error handler when no OnFailure is given.
    /// </summary>
    private Task Handle(UpdateFunctionBlockByComponentUId c) =>
        TryCatch(() => _functionBlocks
                .Values
                .SingleOrDefault(item => item.FunctionBlockComponentUId == c.ComponentUId)
                .AsOption()
                .ThrowIfNone<InvalidOperationException>()
                .Map(FunctionBlock.FromSnapshot)
                .Tap(c.Update)
                .Unwrap())
            .Tap(functionBlock => _functionBlocks[functionBlock.UniqueId] = functionBlock.CreateSnapshot())
            .Tap(functionBlock => c.Handler.AsOption().Tap(h => h.SendAllRecordedEvents(functionBlock)))
            .Tap(_ => c.OnSuccess.AsOption().Tap(func => func()))
            .OnFailure(ex => c.OnFailure
                .AsOption()
                .IfNone(() => _errorHandler.Send(ex))
                .Tap(func => func(ex)))
            .Ignore();

    /// <summary>
    /// Each block's stream is removed in turn, then the serializer is told to reset the saved
    /// function blocks, and only after that is OnReseted invoked, if it was given.
    /// </summary>
    private async Task Handle(ResetRepository c)
    {
        foreach (var item in _functionBlocks)
        {
            _functionBlocks.Remove(item.Key);

            await _eventStore.Send(new RemoveEventStream(StreamNameFrom(item.Key)));
        }

        await _serializer.Send(new ResetSavedFunctionBlocks());
        
        await c.OnReseted.Tap(func => func()).Ignore();
    }
    
    /// <summary>
    /// A missing component throws before anything is sent. The snapshot is taken out of the map
    /// first, and the three sends run concurrently with no fixed order.
    /// </summary>
    private Task Handle(RemoveComponentByComponentUId c)
    {
        FunctionBlockSnapshot? functionBlock = _functionBlocks
            .Values
            .SingleOrDefault(functionBlock => functionBlock.FunctionBlockComponentUId == c.ComponentUId);
        
        if (functionBlock is null)
        {
            throw new InvalidOperationException();
        }

        _functionBlocks.Remove(functionBlock.UniqueId);

        return Task.WhenAll(
            _serializer.Send(
                new RemoveFunctionBlockFiles(
                    FileName: functionBlock.Name.FileName,
                    UniqueId: functionBlock.UniqueId)),
            c.Handler.Send(new FunctionBlockRemoved(c.ComponentUId, functionBlock.Name.Value)),
            _eventStore.Send(new RemoveEventStream(StreamNameFrom(functionBlock.UniqueId))));
    }
    
    #endregion
    
    #region Query Handling
    
    /// <summary>
    /// Unlike update and remove, a missing component gives null here instead of throwing, and
    /// FirstOrDefault takes the first match.
    /// </summary>
    private FunctionBlock? Handle(LoadComponentByComponentUId c)
    {
        var functionBlock = _functionBlocks
            .Values
            .FirstOrDefault(item => item.FunctionBlockComponentUId == c.ComponentUId);

        if (functionBlock is null)
        {
            return null;
        }

        return FunctionBlock.FromSnapshot(functionBlock);
    }
    
    /// <summary>
    /// Names are compared ignoring case, so "Main" and "MAIN" match, and every block with that name
    /// contributes its component id.
    /// </summary>
    private FList<Guid> Handle(LoadComponentUIdsByName c) =>
        _functionBlocks.Values
            .Where(fb => string.Equals(fb.Name.Value, c.ProgramName, StringComparison.OrdinalIgnoreCase))
            .Select(fb => fb.FunctionBlockComponentUId)
            .ToFList();

    private FList<Guid> Handle(LoadAllComponentUIds c) =>
        _functionBlocks
            .Select(fb => fb.Value.FunctionBlockComponentUId)
            .ToFList();
    
    #endregion

    /// <summary>
    /// Uses the Guid's default string form, so create, reset and remove all derive the same stream
    /// name for a given block.
    /// </summary>
    private static string StreamNameFrom(Guid id) => id.ToString();
}
