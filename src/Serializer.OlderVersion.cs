/*
 * Keeps `.st` source files for programs, functions and function blocks in step with three
 * in-memory tables of snapshots, keyed by each snapshot's UniqueId, that record what is currently
 * saved or loaded. Serialize handlers write the source, then record the snapshot, append it to the
 * event store and run the caller's callback. Deserialize handlers read and parse a file and record
 * a fresh snapshot. Rename and remove handlers change the files and the matching table entry. The
 * HasBeenSaved queries compare a caller's snapshot with the recorded one, and the reset messages
 * clear a table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using FunctionalProgramming;
using StEditor.Application;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Domain.Application;
using StEditor.Application.Domain.Function;
using StEditor.Application.Domain.FunctionBlock;
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Messages;
using StEditor.Application.Serializer;

namespace StEditor.DAL
{
    /// <summary>
    /// Message-driven agent: each message type is routed to one of the Handle overloads registered
    /// in the constructor, with Ask handlers returning a reply value.
    /// </summary>
    internal sealed class Serializer : BaseReplyAgent<ISerializerMessage>
    {
        private readonly IAgent<Exception> _errorHandler;

        private readonly IEventStore _eventStore;

        /// <summary>
        /// Tables hold the last snapshot written or loaded per UniqueId; the HasBeenSaved queries
        /// read them, and a failed write removes the entry.
        /// </summary>
        private readonly Dictionary<Guid, ProgramSnapshot> _savedProgramComponents;
        
        private readonly Dictionary<Guid, FunctionSnapshot> _savedFunctionComponents;
        
        private readonly Dictionary<Guid, FunctionBlockSnapshot> _savedFunctionBlockComponents;
        
        private readonly IFileSystemService _fileSystemService;

        private readonly IParseSourceCodeService _parseSourceCodeService;

        public Serializer(
            IAgent<Exception> errorHandler,
            IAgent<LogMessage> logAgent,
            IEventStore eventStore,
            IFileSystemService fileSystemService,
            IParseSourceCodeService parseSourceCodeService) : base(errorHandler, logAgent: logAgent)
        {
            _errorHandler = errorHandler;
            _eventStore = eventStore;
            _fileSystemService = fileSystemService;
            _parseSourceCodeService = parseSourceCodeService;
            _savedProgramComponents = new Dictionary<Guid, ProgramSnapshot>();
            _savedFunctionComponents = new Dictionary<Guid, FunctionSnapshot>();
            _savedFunctionBlockComponents = new Dictionary<Guid, FunctionBlockSnapshot>();
            // Ask registrations pair a message with its reply type; the plain registrations handle
            // messages that return no reply.
            RegisterAskHandler<ReadSourceCodeFile, Option<string>>(Handle);
            RegisterAskHandler<HasProgramBeenSaved, bool>(Handle);
            RegisterAskHandler<HasFunctionBeenSaved, bool>(Handle);
            RegisterAskHandler<HasFunctionBlockBeenSaved, bool>(Handle);
            RegisterHandler<RenameProgramFile>(Handle);
            RegisterHandler<RenameFunctionFile>(Handle);
            RegisterHandler<RenameFunctionBlockFile>(Handle);
            RegisterHandler<RemoveProgramFiles>(Handle);
            RegisterHandler<RemoveFunctionFiles>(Handle);
            RegisterHandler<RemoveFunctionBlockFiles>(Handle);
            RegisterHandler<SerializeProgram>(Handle);
            RegisterHandler<SerializeFunction>(Handle);
            RegisterHandler<SerializeFunctionBlock>(Handle);
            RegisterAskHandler<DeserializeProgram, Result<ProgramSnapshot>>(Handle);
            RegisterAskHandler<DeserializeFunction, Result<FunctionSnapshot>>(Handle);
            RegisterAskHandler<DeserializeFunctionBlock, Result<FunctionBlockSnapshot>>(Handle);
            RegisterHandler<DAL.Messages.ResetSavedPrograms>(Handle);
            RegisterHandler<DAL.Messages.ResetSavedFunctions>(Handle);
            RegisterHandler<DAL.Messages.ResetSavedFunctionBlocks>(Handle);
        }
    
        /// <summary>
        /// Picks the single file name ending in the letters st, parses it as a function block and
        /// records a new snapshot; SingleOrDefault throws when several names match, and no match
        /// throws InvalidOperationException, both inside TryCatch so they surface through the
        /// returned Result.
        /// </summary>
        private Task<Result<FunctionBlockSnapshot>> Handle(DeserializeFunctionBlock c) =>
            Prelude.TryCatch(
                () => c.FileNames
                    .SingleOrDefault(item => item.EndsWith("st"))
                    .AsOption()
                    .Match(sourceCodeFile => Prelude.Some(Unit.Default)
                        .Map(async _ =>
                        {
                            // A new id is made on every load, so loading the same file twice gives
                            // two separate table entries.
                            var uid = Guid.NewGuid();
                            var functionBlock = _parseSourceCodeService.ParseFunctionBlock(await _fileSystemService.ReadFile(sourceCodeFile));
                            // The stored file name is the template without extension, e.g.
                            // `C:\proj\Motor.st` becomes `C:\proj\Motor`; the other handlers add
                            // `.st` back through GenerateFileName.
                            var snapshot = new FunctionBlockSnapshot(uid, functionBlock.InstanceName, c.ComponentUId, Path.Combine(Path.GetDirectoryName(sourceCodeFile), Path.GetFileNameWithoutExtension(sourceCodeFile)));
                            return snapshot;
                        })
                        .Tap(snapshot => _savedFunctionBlockComponents[snapshot.UniqueId] = snapshot)
                        .GetOrElse(() => throw new InvalidOperationException()),
                        () => throw new InvalidOperationException()));

        /// <summary>
        /// Same flow as the function block case, but parses the file as a function.
        /// </summary>
        private Task<Result<FunctionSnapshot>> Handle(DeserializeFunction c) =>
            Prelude.TryCatch(
                () => c.FileNames
                    .SingleOrDefault(item => item.EndsWith("st"))
                    .AsOption()
                    .Match(sourceCodeFile => Prelude.Some(Unit.Default)
                        .Map(async _ =>
                        {
                            var uid = Guid.NewGuid();
                            var function = _parseSourceCodeService.ParseFunction(await _fileSystemService.ReadFile(sourceCodeFile));
                            // The parsed function is cast to ComponentData to reach InstanceName,
                            // so the parser's result must be of that type or the cast throws
                            // inside TryCatch.
                            var snapshot = new FunctionSnapshot(uid, ((ComponentData)function).InstanceName, c.ComponentUId, Path.Combine(Path.GetDirectoryName(sourceCodeFile), Path.GetFileNameWithoutExtension(sourceCodeFile)));
                            return snapshot;
                        })
                        .Tap(snapshot => _savedFunctionComponents[snapshot.UniqueId] = snapshot)
                        .GetOrElse(() => throw new InvalidOperationException()),
                        () => throw new InvalidOperationException()));

        /// <summary>
        /// Same flow again for a program; the recorded snapshot gets the name, component id and
        /// template path.
        /// </summary>
        private Task<Result<ProgramSnapshot>> Handle(DeserializeProgram c) =>
            Prelude.TryCatch(
                () => c.FileNames
                    .SingleOrDefault(item => item.EndsWith("st"))
                    .AsOption()
                    .Match(sourceCodeFile => Prelude.Some(Unit.Default)
                        .Map(async _ =>
                        {
                            var uid = Guid.NewGuid();
                            var program = _parseSourceCodeService.ParseProgram(await _fileSystemService.ReadFile(sourceCodeFile));
                            // The snapshot starts with an empty variable list rather than any
                            // variables from the parsed source.
                            var snapshot = new ProgramSnapshot(uid, program.InstanceName, c.ComponentUId, Path.Combine(Path.GetDirectoryName(sourceCodeFile), Path.GetFileNameWithoutExtension(sourceCodeFile)), Array.Empty<VariableSnapshot>());
                            return snapshot;
                        })
                        .Tap(snapshot => _savedProgramComponents[snapshot.UniqueId] = snapshot)
                        .GetOrElse(() => throw new InvalidOperationException()),
                        () => throw new InvalidOperationException()));
        
        /// <summary>
        /// Clears the recorded functions, so every HasFunctionBeenSaved query answers false until
        /// something is saved or loaded again.
        /// </summary>
        private Task Handle(DAL.Messages.ResetSavedFunctions c) =>
            Prelude.Some(Unit.Default)
                .Tap(_ => _savedFunctionComponents.Clear())
                .AsTask()
                .Ignore();
        
        private Task Handle(DAL.Messages.ResetSavedFunctionBlocks c) =>
            Prelude.Some(Unit.Default)
                .Tap(_ => _savedFunctionBlockComponents.Clear())
                .AsTask()
                .Ignore();
        
        
        /// <summary>
        /// Clears the recorded programs first and only then runs the optional OnReseted callback,
        /// so the callback sees the empty table; with no callback the task completes at once.
        /// </summary>
        private Task Handle(DAL.Messages.ResetSavedPrograms c) =>
            Prelude.Some(Unit.Default)
                .Tap(_ => _savedProgramComponents.Clear())
                .Bind(_ => c.OnReseted)
                .Match(
                    func => func(),
                    () => Task.CompletedTask);

        /// <summary>
        /// Reads `&lt;template&gt;.st`; a read failure is sent to the error handler and returned as
        /// None instead of being thrown to the asker.
        /// </summary>
        private Task<Option<string>> Handle(ReadSourceCodeFile c) =>
            Prelude.TryCatch(() => _fileSystemService.ReadFile(Path.ChangeExtension(c.FileNameTemplate, "st")))
                .Match<string, Option<string>>(
                    s => Task.FromResult<Option<string>>(Prelude.Some(s)),
                    ex => TaskEx.Pure<Option<string>>(_errorHandler.Send(ex), Prelude.None));
        
        /// <summary>
        /// Looks up the recorded snapshot by id and compares it with the given one using the
        /// snapshot type's Equals; an id with no entry yields null and so answers false.
        /// </summary>
        private bool Handle(HasProgramBeenSaved c) =>
            Equals(_savedProgramComponents.GetValueOrDefault(c.Program.UniqueId), c.Program);

        private bool Handle(HasFunctionBeenSaved c) =>
            Equals(_savedFunctionComponents.GetValueOrDefault(c.Function.UniqueId), c.Function);

        private bool Handle(HasFunctionBlockBeenSaved c) =>
            Equals(_savedFunctionBlockComponents.GetValueOrDefault(c.FunctionBlock.UniqueId), c.FunctionBlock);
        
        /// <summary>
        /// Drops the table entry before deleting the file, so the program counts as unsaved even if
        /// the delete throws.
        /// </summary>
        private void Handle(RemoveProgramFiles c)
        {
            _savedProgramComponents.Remove(c.ProgramCodeUId);
            // File.Delete is called directly, not through the file system service, and it does not
            // throw when the file is already absent.
            File.Delete(GenerateFileName(c.TemplateFileName));
        }
        
        private void Handle(RemoveFunctionFiles c)
        {
            _savedFunctionComponents.Remove(c.FunctionUId);
            File.Delete(GenerateFileName(c.TemplateFileName));
        }
        
        private  void Handle(RemoveFunctionBlockFiles c)
        {
            _savedFunctionBlockComponents.Remove(c.FunctionBlockUId);
            File.Delete(GenerateFileName(c.TemplateFileName));
        }

        /// <summary>
        /// Renames `&lt;old&gt;.st` to `&lt;new&gt;.st`, then replaces the recorded snapshot with
        /// one that differs only in its file name.
        /// </summary>
        private  void Handle(RenameProgramFile c)
        {
            _fileSystemService.RenameFile(GenerateFileName(c.OldFileName), GenerateFileName(c.NewFileName));
            // The file rename has already happened when this check throws for an untracked id.
            if(!_savedProgramComponents.TryGetValue(c.ProgramUId, out var snapshot))
                throw new InvalidOperationException();
            // Id, name, component id and variables are copied unchanged; only the template file
            // name changes.
            _savedProgramComponents[c.ProgramUId] = new ProgramSnapshot(snapshot.UniqueId, snapshot.Name, snapshot.ProgramComponentUId, c.NewFileName, snapshot.Variables);
        }

        /// <summary>
        /// Same rename-then-update order as the program case, for functions.
        /// </summary>
        private  void Handle(RenameFunctionFile c)
        {
            _fileSystemService.RenameFile(GenerateFileName(c.OldFileName), GenerateFileName(c.NewFileName));
            if(!_savedFunctionComponents.TryGetValue(c.FunctionUId, out var snapshot))
                throw new InvalidOperationException();
            _savedFunctionComponents[c.FunctionUId] = new FunctionSnapshot(snapshot.UniqueId, snapshot.Name, snapshot.FunctionComponentUId, c.NewFileName);
        }

        /// <summary>
        /// Same rename-then-update order as the program case, for function blocks.
        /// </summary>
        private void Handle(RenameFunctionBlockFile c)
        {
            _fileSystemService.RenameFile(GenerateFileName(c.OldFileName), GenerateFileName(c.NewFileName));
            if(!_savedFunctionBlockComponents.TryGetValue(c.FunctionBlockUId, out var snapshot))
                throw new InvalidOperationException();
            _savedFunctionBlockComponents[c.FunctionBlockUId] = new FunctionBlockSnapshot(snapshot.UniqueId, snapshot.Name, snapshot.FunctionBlockComponentUId, c.NewFileName);
        }

        /// <summary>
        /// Writes the source to `&lt;FileName&gt;.st`, creating the folder first; GetDirectoryName
        /// is null for a root path, and `?? string.Empty` stands in for it.
        /// </summary>
        private Task Handle(SerializeProgram c) =>
            Prelude.TryCatch(
                    () => SerializeSourceCode(c.SourceCode, Path.GetDirectoryName(c.FileName) ?? string.Empty, Path.ChangeExtension(c.FileName, "st")))
                .Match(
                    async _ =>
                    {
                        // The snapshot is recorded only after the write succeeds, so
                        // HasProgramBeenSaved matches only content that reached disk.
                        _savedProgramComponents[c.ProgramSnapshot.UniqueId] = c.ProgramSnapshot;
                        // The stream name is the snapshot's UniqueId as text, so every save of one
                        // program goes to the same stream.
                        await _eventStore.Send(new AppendSnapshotToStream(c.ProgramSnapshot.UniqueId.ToString(), c.ProgramSnapshot));
                        // The callback runs last, after the table and event store are updated; a
                        // missing callback is replaced by a completed task so the await still
                        // works.
                        await (c.OnSerialized?.Invoke(c.ProgramSnapshot) ?? Task.CompletedTask);
                    },
                    async ex =>
                    {
                        // On a failed write the error is reported and any earlier entry for this
                        // id is removed, so the program then reads as unsaved.
                        await _errorHandler.Send(ex);
                        _savedProgramComponents.Remove(c.ProgramSnapshot.UniqueId);
                    });
        
        /// <summary>
        /// Function version of the write flow: table, event store and callback on success; error
        /// report and entry removal on failure.
        /// </summary>
        private Task Handle(SerializeFunction c) =>
            Prelude.TryCatch(
                    () => SerializeSourceCode(c.SourceCode, Path.GetDirectoryName(c.FileName) ?? string.Empty, Path.ChangeExtension(c.FileName, "st")))
                .Match(
                    async _ =>
                    {
                        _savedFunctionComponents[c.FunctionSnapshot.UniqueId] = c.FunctionSnapshot;
                        await _eventStore.Send(new AppendSnapshotToStream(c.FunctionSnapshot.UniqueId.ToString(), c.FunctionSnapshot));
                        await (c.OnSerialized?.Invoke(c.FunctionSnapshot) ?? Task.CompletedTask);
                    },
                    async ex =>
                    {
                        await _errorHandler.Send(ex);
                        _savedFunctionComponents.Remove(c.FunctionSnapshot.UniqueId);
                    });
        /// <summary>
        /// Function block version of the same write flow.
        /// </summary>
        private Task Handle(SerializeFunctionBlock c) =>
            Prelude.TryCatch(
                    () => SerializeSourceCode(c.SourceCode, Path.GetDirectoryName(c.FileName) ?? string.Empty, Path.ChangeExtension(c.FileName, "st")))
                .Match(
                    async _ =>
                    {
                        _savedFunctionBlockComponents[c.FunctionBlockSnapshot.UniqueId] = c.FunctionBlockSnapshot;
                        await _eventStore.Send(new AppendSnapshotToStream(c.FunctionBlockSnapshot.UniqueId.ToString(), c.FunctionBlockSnapshot));
                        await (c.OnSerialized?.Invoke(c.FunctionBlockSnapshot) ?? Task.CompletedTask);
                    },
                    async ex =>
                    {
                        await _errorHandler.Send(ex);
                        _savedFunctionBlockComponents.Remove(c.FunctionBlockSnapshot.UniqueId);
                    });

        /// <summary>
        /// Swaps or adds the extension, e.g. `dir/Main` or `dir/Main.old` both become
        /// `dir/Main.st`.
        /// </summary>
        private static string GenerateFileName(string templateFileName) => 
            Path.ChangeExtension(templateFileName, "st");
        
        /// <summary>
        /// Shared by all three serialize handlers; an exception from either step reaches the
        /// caller's TryCatch and takes the failure branch.
        /// </summary>
        private async Task SerializeSourceCode(
            string sourceCode,
            string folderPath,
            string scFileName)
        {
            // The folder must exist before WriteFile is called, which is why this step comes
            // first.
            _fileSystemService.CreateDirectoryIfNotExist(folderPath);
            await _fileSystemService.WriteFile(scFileName, sourceCode);
        }
    }
}
