/*
 * Holds functions in memory as snapshots keyed by unique id and handles create, update, remove,
 * reset and load messages registered in the constructor. Update and load rebuild a Function from
 * its stored snapshot, and update writes a new snapshot back afterwards. Every function gets an
 * event stream named after its unique id; create opens it, while remove and reset close it. The
 * serializer agent is told to remove a function's files or reset saved functions.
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
using StEditor.Application.Domain.Function;
using StEditor.Application.Messages;
using StEditor.Application.Messages.FunctionRepository;

namespace StEditor.DAL {

    internal sealed class FunctionRepository : RepositoryAgent<Function, Guid> {

        /// <summary>
        /// Lookups by component UId scan all values because the key is UniqueId.
        /// </summary>
        private readonly Dictionary<Guid,FunctionSnapshot> _functions = new Dictionary<Guid,FunctionSnapshot>();

        private readonly IEventStore _eventStore;

        private readonly IAgent<ISerializerMessage> _serializer;

        public  FunctionRepository(IAgent<Exception> errorHandler, IAgent<LogMessage> logger, IEventStore eventStore, IAgent<ISerializerMessage> serializer) : base(errorHandler, logger) {
            _eventStore = eventStore;
            _serializer = serializer;
            this.RegisterAskHandler<LoadComponentByComponentUId,Function>(Handle);
            this.RegisterHandler<ResetRepository>(Handle);
            this.RegisterHandler<CreateFunction>(Handle);
            this.RegisterHandler<RemoveComponentByComponentUId>(Handle);
            this.RegisterHandler<UpdateFunctionByComponentUId>(Handle);
        }

        private async Task Handle(CreateFunction c) { 
            // Rejects a second function with the same unique id before any state changes.
            if(_functions.ContainsKey(c.Function.UniqueId)) {
                throw new InvalidOperationException();
            }
            var snapshot = c.Function.CreateSnapshot();
            _functions.Add(c.Function.UniqueId, snapshot);
            // The stream exists before recorded events are forwarded, and forwarding happens only
            // when a handler is supplied.
            await _eventStore.Send(new CreateEventStream(StreamNameFrom(c.Function.UniqueId)));
            if(c.Handler != null) {
                await c.Handler.SendAllRecordedEvents(c.Function);
            }
            await (c.OnStored?.Invoke(snapshot) ?? Task.CompletedTask);
        }

        private async Task Handle(UpdateFunctionByComponentUId c) {
            // No match or more than one match both throw InvalidOperationException here.
            var snapshot = _functions.Values.SingleOrDefault(item => item.FunctionComponentUId == c.ComponentUId) ?? throw new InvalidOperationException();
            var function = new Function(snapshot);
            // Update runs on a rebuilt copy, so a throwing update leaves the old snapshot in
            // place.
            await c.Update(function);
            var shapshot = function.CreateSnapshot();
            // The indexer overwrites the existing entry, where Add would throw on the key.
            _functions[function.UniqueId] = shapshot;
            if(c.Handler != null) {
                await c.Handler.SendAllRecordedEvents(function);
            }
        }

        private async Task Handle(RemoveComponentByComponentUId c) {
            var function = _functions.Values.SingleOrDefault(function => function.FunctionComponentUId == c.ComponentUId) ?? throw new InvalidOperationException();
            _functions.Remove(function.UniqueId);
            // Serializer, handler and event store are notified in parallel; any failure surfaces
            // once all have completed.
            await Task.WhenAll(
                    _serializer.Send(new RemoveFunctionFiles(function.FileName, function.UniqueId)),
                    c.Handler.Send(new FunctionRemoved(c.ComponentUId)),
                    _eventStore.Send(new RemoveEventStream(StreamNameFrom(function.UniqueId)))
            );   
        }

        private async Task Handle(ResetRepository c) {
            foreach(var item in _functions) {
                _functions.Remove(item.Key);
                // Streams are closed one at a time, each awaited before the next.
                await _eventStore.Send(new RemoveEventStream(StreamNameFrom(item.Key)));
            }
            await _serializer.Send(new DAL.Messages.ResetSavedFunctions());
            await c.OnReseted.Tap(func => func()).Ignore();
        }

        private Function Handle(LoadComponentByComponentUId c) {
            // A missing function yields a null reply rather than an exception.
            var function = _functions.Values.FirstOrDefault(item => item.FunctionComponentUId == c.ComponentUId);
            if(function == null) {
                return null;
            }
            return new Function(function);
        }

        private static string StreamNameFrom(Guid id) {
            return id.ToString();
        }


    }

}
