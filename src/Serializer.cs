/*
 * Keeps program, function and function-block source in ".st" files and tracks, for each component,
 * the last snapshot that was written to or read from disk. Serialize messages write the source,
 * record the snapshot in one of three dictionaries keyed by the snapshot's UniqueId, and append it
 * to that id's event-store stream. Deserialize messages parse a ".st" file into a fresh snapshot
 * and record it the same way. Rename and remove messages change the file and keep the matching
 * dictionary entry in step, while the HasBeenSaved queries compare a caller's snapshot with the
 * recorded one. Reset messages empty a dictionary so that every component of that kind reads as
 * unsaved.
 */
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using StEditor.Application;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Domain;
using StEditor.Application.Domain.Function;
using StEditor.Application.Domain.FunctionBlock;
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Messages;
using StEditor.DAL.Messages;
using FunctionalProgramming;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static FunctionalProgramming.Prelude;

namespace StEditor.DAL;

internal sealed class Serializer : BaseReplyAgent<ISerializerMessage>
{
    private readonly IAgent<Exception> _errorHandler;
    private readonly IEventStore _eventStore;
    /// <summary>
    /// Maps a snapshot's UniqueId to the last program snapshot that was written or loaded; a
    /// program counts as saved only while its current snapshot equals this entry. The two
    /// dictionaries below follow the same rule for functions and function blocks.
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
        IParseSourceCodeService parseSourceCodeService)
        : base(errorHandler, logAgent)
    {
        _errorHandler = errorHandler;
        _eventStore = eventStore;
        _fileSystemService = fileSystemService;
        _parseSourceCodeService = parseSourceCodeService;
        _savedProgramComponents = new Dictionary<Guid, ProgramSnapshot>();
        _savedFunctionComponents = new Dictionary<Guid, FunctionSnapshot>();
        _savedFunctionBlockComponents = new Dictionary<Guid, FunctionBlockSnapshot>();
        // Ask handlers produce a reply for the sender: file contents, a saved flag or a
        // deserialization result. The plain handlers for rename, remove, serialize and reset send
        // no reply and report outcomes through callbacks carried in the message or through the
        // error handler.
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
        RegisterHandler<ResetSavedPrograms>(Handle);
        RegisterHandler<ResetSavedFunctions>(Handle);
        RegisterHandler<ResetSavedFunctionBlocks>(Handle);
    }

    /// <summary>
    /// Loads a function block from the message's file list by picking the single name ending in
    /// "st", then reading and parsing that file. It builds a snapshot with a new Guid, the parsed
    /// instance name and the file path without its extension; for example, "C:\proj\Valve.st" gives
    /// the path "C:\proj\Valve". With no matching name, an InvalidOperationException is raised
    /// inside the TryCatch wrapper.
    /// </summary>
    private Task<Result<FunctionBlockSnapshot>> Handle(DeserializeFunctionBlock c)
    {
        return TryCatch(() =>
        {
            // SingleOrDefault throws when two or more names end in "st", and yields null, which
            // leads to the None branch, when none does.
            return c.FileNames.SingleOrDefault(item => item.EndsWith("st")).AsOption().Match(
                sourceCodeFile =>
                {
                    return Some(Unit.Default)
                        .Map(async _ => new FunctionBlockSnapshot(
                            Guid.NewGuid(),
                            new Name(_parseSourceCodeService.ParseFunctionBlock(await _fileSystemService.ReadFile(sourceCodeFile)).InstanceName,
                                Path.Combine(Path.GetDirectoryName(sourceCodeFile), Path.GetFileNameWithoutExtension(sourceCodeFile))),
                            c.ComponentUId))
                        .Tap(snapshot =>
                        {
                            // The snapshot is recorded as saved because it matches the file on
                            // disk, so HasFunctionBlockBeenSaved returns true for it until the
                            // editor's copy changes.
                            _savedFunctionBlockComponents[snapshot.UniqueId] = snapshot;
                        })
                        .GetOrElse(() => throw new InvalidOperationException());
                },
                () => throw new InvalidOperationException());
        });
    }

    /// <summary>
    /// Follows the same steps as the function-block loader, but parses with ParseFunction and
    /// records the result in the function dictionary.
    /// </summary>
    private Task<Result<FunctionSnapshot>> Handle(DeserializeFunction c)
    {
        return TryCatch(() =>
        {
            return c.FileNames.SingleOrDefault(item => item.EndsWith("st")).AsOption().Match(
                sourceCodeFile =>
                {
                    return Some(Unit.Default)
                        .Map(async _ => new FunctionSnapshot(
                            Guid.NewGuid(),
                            new Name(_parseSourceCodeService.ParseFunction(await _fileSystemService.ReadFile(sourceCodeFile)).InstanceName,
                                Path.Combine(Path.GetDirectoryName(sourceCodeFile), Path.GetFileNameWithoutExtension(sourceCodeFile))),
                            c.ComponentUId))
                        .Tap(snapshot =>
                        {
                            _savedFunctionComponents[snapshot.UniqueId] = snapshot;
                        })
                        .GetOrElse(() => throw new InvalidOperationException());
                },
                () => throw new InvalidOperationException());
        });
    }

    /// <summary>
    /// Follows the same steps for programs; the snapshot starts with an empty variable list because
    /// only the instance name is taken from the parse result.
    /// </summary>
    private Task<Result<ProgramSnapshot>> Handle(DeserializeProgram c)
    {
        return TryCatch(() =>
        {
            return c.FileNames.SingleOrDefault(item => item.EndsWith("st")).AsOption().Match(
                sourceCodeFile =>
                {
                    return Some(Unit.Default)
                        .Map(async _ => new ProgramSnapshot(
                            Guid.NewGuid(),
                            new Name(_parseSourceCodeService.ParseProgram(await _fileSystemService.ReadFile(sourceCodeFile)).InstanceName,
                                Path.Combine(Path.GetDirectoryName(sourceCodeFile), Path.GetFileNameWithoutExtension(sourceCodeFile))),
                            c.ComponentUId,
                            Array.Empty<VariableSnapshot>()))
                        .Tap(snapshot =>
                        {
                            _savedProgramComponents[snapshot.UniqueId] = snapshot;
                        })
                        .GetOrElse(() => throw new InvalidOperationException());
                },
                () => throw new InvalidOperationException());
        });
    }

    /// <summary>
    /// Clears the function dictionary. After this, HasFunctionBeenSaved returns false for every
    /// function until it is saved or loaded again.
    /// </summary>
    private Task Handle(ResetSavedFunctions c)
    {
        return Some(Unit.Default)
            .Tap(_ =>
            {
                _savedFunctionComponents.Clear();
            })
            .AsTask()
            .Ignore();
    }

    /// <summary>
    /// Clears the function-block dictionary, with the same effect on HasFunctionBlockBeenSaved.
    /// </summary>
    private Task Handle(ResetSavedFunctionBlocks c)
    {
        return Some(Unit.Default)
            .Tap(_ =>
            {
                _savedFunctionBlockComponents.Clear();
            })
            .AsTask()
            .Ignore();
    }

    /// <summary>
    /// Clears the program dictionary first and then runs the message's OnReseted callback if one is
    /// supplied, so the callback already sees no program as saved. Without a callback, the returned
    /// task is already complete.
    /// </summary>
    private Task Handle(ResetSavedPrograms c)
    {
        return Some(Unit.Default)
            .Tap(_ =>
            {
                _savedProgramComponents.Clear();
            })
            .Bind(_ => c.OnReseted)
            .Match(
                func => func.Invoke(),
                () => Task.CompletedTask
                );
    }

    /// <summary>
    /// Reads the ".st" file that sits next to the template name; for example, "C:\proj\Main.xml"
    /// becomes "C:\proj\Main.st". A failed read is forwarded to the error handler and answered with
    /// None, so the sender receives no exception.
    /// </summary>
    private Task<Option<string>> Handle(ReadSourceCodeFile c)
    {
        return TryCatch(() => _fileSystemService.ReadFile(Path.ChangeExtension(c.FileNameTemplate, "st")))
            .Match(
                s => Task.FromResult(Some(s)),
                ex => _errorHandler.Send(ex).Pure<Option<string>>(None));
    }

    /// <summary>
    /// Static object.Equals returns false when no entry exists, because GetValueOrDefault then
    /// yields null. Otherwise it uses the snapshot type's own equality, so an edited snapshot that
    /// no longer equals the stored one counts as unsaved. The two queries below work the same way.
    /// </summary>
    private bool Handle(HasProgramBeenSaved c)
    {
        return Equals(_savedProgramComponents.GetValueOrDefault(c.Program.UniqueId), c.Program);
    }

    private bool Handle(HasFunctionBeenSaved c)
    {
        return Equals(_savedFunctionComponents.GetValueOrDefault(c.Function.UniqueId), c.Function);
    }

    private bool Handle(HasFunctionBlockBeenSaved c)
    {
        return Equals(_savedFunctionBlockComponents.GetValueOrDefault(c.FunctionBlock.UniqueId), c.FunctionBlock);
    }


    /// <summary>
    /// Drops the tracking entry and then deletes the ".st" file derived from the template name.
    /// File.Delete does not throw when the file does not exist, so a component that was never
    /// written can still be removed. The function and function-block variants below behave the same
    /// way.
    /// </summary>
    private void Handle(RemoveProgramFiles c)
    {
        _savedProgramComponents.Remove(c.ProgramCodeUId);
        File.Delete(GenerateFileName(c.TemplateFileName));
    }

    private void Handle(RemoveFunctionFiles c)
    {
        _savedFunctionComponents.Remove(c.FunctionUId);
        File.Delete(GenerateFileName(c.TemplateFileName));
    }

    private void Handle(RemoveFunctionBlockFiles c)
    {
        _savedFunctionBlockComponents.Remove(c.FunctionBlockUId);
        File.Delete(GenerateFileName(c.TemplateFileName));
    }

    /// <summary>
    /// Renames a program's ".st" file and updates its tracked snapshot. The lookup throws
    /// InvalidOperationException if the program was never saved or loaded. The file is renamed
    /// before the dictionary is touched, so a failed rename leaves the old entry in place. Success
    /// runs OnSuccess; an exception from the chain goes to OnFailure.
    /// </summary>
    private void Handle(RenameProgramFile c)
    {
        TryCatch(() => _savedProgramComponents.GetValueOrDefault(c.ProgramUId).AsOption()
                .ThrowIfNone<InvalidOperationException>()
                .Tap(_ => _fileSystemService.RenameFile(
                    GenerateFileName(c.OldFileName),
                    GenerateFileName(c.NewFileName)))
                .Tap(oldSnapshot =>
                {
                    // The replacement snapshot keeps the old id, component id and variables, and
                    // takes its name from WithFileName with the new file name.
                    _savedProgramComponents[c.ProgramUId] = new ProgramSnapshot(
                        oldSnapshot.UniqueId,
                        oldSnapshot.Name.WithFileName(c.NewFileName),
                        oldSnapshot.ProgramComponentUId,
                        oldSnapshot.Variables);
                }))
            .Tap(_ => c.OnSuccess())
            .MatchError(c.OnFailure);
    }

    /// <summary>
    /// Follows the same flow as the program rename, for functions, which have no variable list to
    /// carry over.
    /// </summary>
    private void Handle(RenameFunctionFile c)
    {
        TryCatch(() => _savedFunctionComponents.GetValueOrDefault(c.FunctionUId).AsOption()
                .ThrowIfNone<InvalidOperationException>()
                .Tap(_ => _fileSystemService.RenameFile(
                    GenerateFileName(c.OldFileName),
                    GenerateFileName(c.NewFileName)))
                .Tap(oldSnapshot =>
                {
                    _savedFunctionComponents[c.FunctionUId] = new FunctionSnapshot(
                        oldSnapshot.UniqueId,
                        oldSnapshot.Name.WithFileName(c.NewFileName),
                        oldSnapshot.FunctionComponentUId);
                }))
            .Tap(_ => c.OnSuccess())
            .MatchError(c.OnFailure);
    }
    
    /// <summary>
    /// Follows the same flow again for function blocks.
    /// </summary>
    private void Handle(RenameFunctionBlockFile c)
    {
        TryCatch(() => _savedFunctionBlockComponents.GetValueOrDefault(c.FunctionBlockUId).AsOption()
                .ThrowIfNone<InvalidOperationException>()
                .Tap(_ => _fileSystemService.RenameFile(
                    GenerateFileName(c.OldFileName),
                    GenerateFileName(c.NewFileName)))
                .Tap(oldSnapshot =>
                {
                    _savedFunctionBlockComponents[c.FunctionBlockUId] = new FunctionBlockSnapshot(
                        oldSnapshot.UniqueId,
                        oldSnapshot.Name.WithFileName(c.NewFileName),
                        oldSnapshot.FunctionBlockComponentUId);
                }))
            .Tap(_ => c.OnSuccess())
            .MatchError(c.OnFailure);
    }

    /// <summary>
    /// Writes program source to the ".st" path derived from the message's file name, creating its
    /// folder first. On success the snapshot becomes the saved version, is appended to the event
    /// store, and OnSerialized runs last. On failure the error is reported and any earlier entry is
    /// removed, so the program reads as unsaved.
    /// </summary>
    private Task Handle(SerializeProgram c)
    {
        // Path.GetDirectoryName returns an empty string for a bare name such as "Main.st" and null
        // for a root path; the null case is mapped to an empty string.
        return TryCatch(() => SerializeSourceCode(c.SourceCode,
                Path.GetDirectoryName(c.FileName) ?? string.Empty, 
                Path.ChangeExtension(c.FileName, "st")))
            .Match(
                async _ =>
                {
                    _savedProgramComponents[c.ProgramSnapshot.UniqueId] = c.ProgramSnapshot;
                    // The stream name is the Guid's string form, so each component keeps its own
                    // sequence of saved snapshots.
                    await _eventStore.Send(new AppendSnapshotToStream(c.ProgramSnapshot.UniqueId.ToString(), c.ProgramSnapshot));
                    // OnSerialized is optional; a null callback is replaced by a completed task so
                    // that the await still completes.
                    await (c.OnSerialized?.Invoke(c.ProgramSnapshot) ?? Task.CompletedTask);
                },
                async ex =>
                {
                    // Removing the entry also discards a previous successful save, so a program
                    // whose latest write failed is never reported as saved.
                    await _errorHandler.Send(ex);
                    _savedProgramComponents.Remove(c.ProgramSnapshot.UniqueId);
                });
    }

    /// <summary>
    /// Follows the same flow as program serialization, using the function dictionary and snapshot.
    /// </summary>
    private Task Handle(SerializeFunction c)
    {
        return TryCatch(() => SerializeSourceCode(c.SourceCode,
                Path.GetDirectoryName(c.FileName) ?? string.Empty,
                Path.ChangeExtension(c.FileName, "st")))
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
    }

    /// <summary>
    /// Follows the same flow again, using the function-block dictionary and snapshot.
    /// </summary>
    private Task Handle(SerializeFunctionBlock c)
    {
        return TryCatch(() => SerializeSourceCode(c.SourceCode,
                Path.GetDirectoryName(c.FileName) ?? string.Empty,
                Path.ChangeExtension(c.FileName, "st")))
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
    }

    /// <summary>
    /// Replaces or adds the extension; for example, "Main.xml" becomes "Main.st" and "Main" becomes
    /// "Main.st". Remove and rename use it, so they address the same path that serialization
    /// writes.
    /// </summary>
    private static string GenerateFileName(string templateFileName)
    {
        return Path.ChangeExtension(templateFileName, "st");
    }

    /// <summary>
    /// Creates the target folder before writing, because writing into a missing folder would fail.
    /// The serialize handlers pass the directory of sourceFileName as folderPath.
    /// </summary>
    private async Task SerializeSourceCode(string sourceCode, string folderPath, string sourceFileName)
    {
        _fileSystemService.CreateDirectoryIfNotExist(folderPath);
        await _fileSystemService.WriteFile(sourceFileName, sourceCode);
    }
}
