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
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Domain.Events;
using StEditor.Application.Messages;
using StEditor.Application.Messages.ProgramCodeRepository;

namespace StEditor.DAL {

    /// <summary>
    /// Stores programs as snapshots keyed by unique id. Programs can be updated by component id or
    /// by unique id, and all snapshots can be listed.
    /// </summary>
    internal class ProgramRepository : RepositoryAgent<Program, Guid> {

        private readonly Dictionary<Guid,ProgramSnapshot> _programCodes = new Dictionary<Guid,ProgramSnapshot>();

        private readonly IEventStore _eventStore;

        private readonly IAgent<ISerializerMessage> _serializer;

        public  ProgramRepository(IAgent<Exception> errorHandler, IAgent<LogMessage> logger, IEventStore eventStore, IAgent<ISerializerMessage> serializer) : base(errorHandler, logger) {
            _eventStore = eventStore;
            _serializer = serializer;
            this.RegisterAskHandler<LoadComponentByComponentUId,Program>(Handle);
            this.RegisterHandler<ResetRepository>(Handle);
            this.RegisterHandler<RemoveComponentByComponentUId>(Handle);
            this.RegisterHandler<UpdateProgramByUniqueId>(Handle);
            this.RegisterHandler<UpdateProgramByComponentUId>(Handle);
            this.RegisterHandler<CreateProgram>(Handle);
            this.RegisterAskHandler<LoadAllPrograms,ProgramSnapshot[]>(Handle);
        }

        private async Task Handle(CreateProgram c) { 
            // A duplicate unique id throws before any state changes.
            if(_programCodes.ContainsKey(c.Program.UniqueId)) {
                throw new InvalidOperationException();
            }
            var snapshot = c.Program.CreateSnapshot();
            _programCodes.Add(c.Program.UniqueId, snapshot);
            // The stream name comes from the unique id, the same key used for removal.
            await _eventStore.Send(new CreateEventStream(StreamNameFrom(c.Program.UniqueId)));
            if(c.Handler != null) {
                await c.Handler.SendAllRecordedEvents(c.Program);
            }
            await (c.OnStored?.Invoke(snapshot) ?? Task.CompletedTask);
        }

        private Task Handle(UpdateProgramByComponentUId c) {
            // FirstOrDefault takes the first match. No match gives null, and Update throws on
            // null.
            var snapshot = _programCodes.Values.FirstOrDefault(item => item.ProgramComponentUId == c.ComponentUId);
            return Update(snapshot, c.Update, c.Handler);
        }

        private Task Handle(UpdateProgramByUniqueId c) {
            // An unknown unique id gives null, which Update turns into an exception.
            var snapshot = _programCodes.GetValueOrDefault(c.ProgramCodeUId);
            return Update(snapshot, c.Update, c.Handler);
        }

        private async Task Handle(RemoveComponentByComponentUId c) {
            var programCode = _programCodes.Values.SingleOrDefault(programCode => programCode.ProgramComponentUId == c.ComponentUId) ?? throw new InvalidOperationException();
            _programCodes.Remove(programCode.UniqueId);
            // The event carries the name and unique id taken from the snapshot before it is
            // dropped from the store.
            var evemt = new ProgramRemoved(c.ComponentUId, programCode.UniqueId, programCode.Name);
            await Task.WhenAll(
                    _serializer.Send(new RemoveProgramFiles(programCode.FileName, programCode.UniqueId)),
                    c.Handler.Send(evemt),
                    _eventStore.Send(new RemoveEventStream(StreamNameFrom(programCode.UniqueId)))
            );   
        }

        private async Task Handle(ResetRepository c) {
            // Deleting keys inside this loop relies on .NET Core 3.0+ not invalidating the
            // enumerator on Remove.
            foreach(var item in _programCodes) {
                _programCodes.Remove(item.Key);
                await _eventStore.Send(new RemoveEventStream(StreamNameFrom(item.Key)));
            }
            // Asks the serializer to delete all saved program files once every stream has been
            // removed.
            await _serializer.Send(new DAL.Messages.ResetSavedPrograms(null));
            await c.OnReseted.Tap(func => func()).Ignore();
        }

        private Program Handle(LoadComponentByComponentUId c) {
            var programCode = _programCodes.Values.FirstOrDefault(item => item.ProgramComponentUId == c.ComponentUId);
            if(programCode == null) {
                return null;
            }
            return new Program(programCode);
        }

        /// <summary>
        /// Shared by both update paths. The snapshot is rebuilt into a Program, changed by the
        /// caller's delegate, and then stored again.
        /// </summary>
        private async Task Update(ProgramSnapshot snapshot, Func<Program, Task> update, AgentModel.DomainEventHandler handler) {
            var programCode = new Program(snapshot ?? throw new InvalidOperationException());
            await update(programCode);
            var shapshot = programCode.CreateSnapshot();
            // The entry is stored under the program's own unique id after the update. Events are
            // sent only after that.
            _programCodes[programCode.UniqueId] = shapshot;
            if(handler != null) {
                await handler.SendAllRecordedEvents(programCode);
            }
        }

        private ProgramSnapshot[] Handle(LoadAllPrograms c) {
            // Returns the stored snapshots themselves in an array, not rebuilt Program objects.
            return _programCodes.Select(prg => prg.Value).ToArray();
        }

        private static string StreamNameFrom(Guid id) {
            return id.ToString();
        }
    }
}
