/*
 * Keeps function blocks in memory as snapshots keyed by unique id and serves messages that create,
 * update, remove, reset and load them, all registered in the constructor. Live FunctionBlock
 * objects are not kept: load and update rebuild one from its snapshot, and update stores a fresh
 * snapshot afterwards. Each block has an event stream named after its unique id, which create
 * opens and remove and reset close. File removal and reset are passed on to the serializer agent.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Abstractions;
using AgentModel.Parallel;
using AgentModel.Contract;
using AgentModel.Patterns;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using FunctionalProgramming;
using StEditor.Application.Domain.Events;
using StEditor.Application.Domain.FunctionBlock;
using StEditor.Application.Messages;
using StEditor.Application.Messages.FunctionBlockRepository;

namespace StEditor.DAL {

    internal sealed class FunctionBlockRepository : RepositoryAgent<FunctionBlock, Guid> {

        /// <summary>
        /// Keyed by UniqueId, while update, remove and load address a block by component UId, so
        /// those lookups scan every value.
        /// </summary>
        private readonly Dictionary<Guid,FunctionBlockSnapshot> _functionBlocks = new Dictionary<Guid,FunctionBlockSnapshot>();

        private readonly IEventStore _eventStore;

        private readonly IAgent<ISerializerMessage> _serializer;

        /// <summary>
        /// Loading is an ask handler that replies with a value; the other four messages get no
        /// reply.
        /// </summary>
        public  FunctionBlockRepository(IAgent<Exception> errorHandler, IAgent<LogMessage> logger, IEventStore eventStore, IAgent<ISerializerMessage> serializer) : base(errorHandler, logger) {
            _eventStore = eventStore;
            _serializer = serializer;
            this.RegisterAskHandler<LoadComponentByComponentUId,FunctionBlock>(Handle);
            this.RegisterHandler<ResetRepository>(Handle);
            this.RegisterHandler<CreateFunctionBlock>(Handle);
            this.RegisterHandler<RemoveComponentByComponentUId>(Handle);
            this.RegisterHandler<UpdateFunctionBlockByComponentUId>(Handle);
        }

        private async Task Handle(CreateFunctionBlock c) { 
            // A duplicate unique id is rejected before anything is stored or a stream is created.
            if(_functionBlocks.ContainsKey(c.FunctionBlock.UniqueId)) {
                throw new InvalidOperationException();
            }
            // The snapshot is stored before the stream is created, so if that send fails the entry
            // still remains.
            var snapshot = c.FunctionBlock.CreateSnapshot();
            _functionBlocks.Add(c.FunctionBlock.UniqueId, snapshot);
            await _eventStore.Send(new CreateEventStream(StreamNameFrom(c.FunctionBlock.UniqueId)));
            if(c.Handler != null) {
                await c.Handler.SendAllRecordedEvents(c.FunctionBlock);
            }
            // When OnStored is null the expression yields Task.CompletedTask, so nothing extra is
            // awaited.
            await (c.OnStored?.Invoke(snapshot) ?? Task.CompletedTask);
        }

        private async Task Handle(UpdateFunctionBlockByComponentUId c) {
            // SingleOrDefault throws when two snapshots share the component UId, so both no match
            // and duplicates end in InvalidOperationException.
            var snapshot = _functionBlocks.Values.SingleOrDefault(item => item.FunctionBlockComponentUId == c.ComponentUId) ?? throw new InvalidOperationException();
            var functionBlock = new FunctionBlock(snapshot);
            // If Update throws, the stored snapshot is left unchanged.
            await c.Update(functionBlock);
            var shapshot = functionBlock.CreateSnapshot();
            _functionBlocks[functionBlock.UniqueId] = shapshot;
            if(c.Handler != null) {
                await c.Handler.SendAllRecordedEvents(functionBlock);
            }
        }
        private async Task Handle(ResetRepository c) {
            foreach(var item in _functionBlocks) {
                _functionBlocks.Remove(item.Key);
                await _eventStore.Send(new RemoveEventStream(StreamNameFrom(item.Key)));
            }
            // The serializer reset follows the removal of every stream, and the OnReseted step
            // runs last.
            await _serializer.Send(new DAL.Messages.ResetSavedFunctionBlocks());
            await c.OnReseted.Tap(func => func()).Ignore();
        }

        private async Task Handle(RemoveComponentByComponentUId c) {
            var functionBlock = _functionBlocks.Values.SingleOrDefault(functionBlock => functionBlock.FunctionBlockComponentUId == c.ComponentUId) ?? throw new InvalidOperationException();
            // The entry is gone before the sends, so it stays removed even if one of them fails.
            _functionBlocks.Remove(functionBlock.UniqueId);
            // The three sends run concurrently and the handler completes only when all have
            // finished.
            await Task.WhenAll(
                    _serializer.Send(new RemoveFunctionBlockFiles(functionBlock.FileName, functionBlock.UniqueId)),
                    c.Handler.Send(new FunctionBlockRemoved(c.ComponentUId)),
                    _eventStore.Send(new RemoveEventStream(StreamNameFrom(functionBlock.UniqueId)))
            );   
        }

        private FunctionBlock Handle(LoadComponentByComponentUId c) {
            // FirstOrDefault means no match returns null instead of throwing, and duplicates yield
            // the first found.
            var functionBlock = _functionBlocks.Values.FirstOrDefault(item => item.FunctionBlockComponentUId == c.ComponentUId);
            if(functionBlock == null) {
                return null;
            }
            return new FunctionBlock(functionBlock);
        }

        /// <summary>
        /// Default Guid format, 32 hex digits in 8-4-4-4-12 groups with hyphens, giving a
        /// 36-character name.
        /// </summary>
        private static string StreamNameFrom(Guid id) {
            return id.ToString();
        }


    }

}
