/*
 * Exercises Serializer, which writes source text to a component's FileName plus ".st", marks the
 * written snapshot as saved and appends it to the component's event stream. It also reads, parses,
 * renames and removes those files. The fixture builds one program, one function and one function
 * block whose paths lie under a "new" subfolder of the wiring folder. Most tests start from
 * SerializeAll, which opens an event stream for each UniqueId and then serializes all three. Saved
 * asks the three HasBeenSaved questions in program, function, function-block order so results
 * compare directly with AllSaved or NoneSaved.
 */
using AgentModel.Messages.EventStore;
using FunctionalProgramming;
using StEditor.Application.Domain;
using StEditor.Application.Domain.Function;
using StEditor.Application.Domain.FunctionBlock;
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Messages;
using StEditor.DAL.Messages;

namespace StEditor.DAL.Tests;

public sealed class SerializerTests : IDisposable
{
    /// <summary>
    /// Lower-case "program" and a comment that mentions another name. Deserializing this text still
    /// gives a program named Main.
    /// </summary>
    private const string MainSource = "(* PROGRAM Cell, renamed *)\nprogram Main\nEND_PROGRAM\n";
    private const string AddSource = "FUNCTION Add : INT\nEND_FUNCTION\n";
    /// <summary>
    /// Mixed-case Function_Block. It deserializes as a function block but not as a program or a
    /// function.
    /// </summary>
    private const string ValveSource = "Function_Block Valve\nEND_FUNCTION_BLOCK\n";

    /// <summary>
    /// Ordered program, function, function block, matching the array Saved returns.
    /// </summary>
    private static readonly bool[] AllSaved = [true, true, true];
    private static readonly bool[] NoneSaved = [false, false, false];

    private readonly Wiring _wiring = new();
    private readonly Serializer _serializer;
    private readonly ProgramSnapshot _main;
    private readonly FunctionSnapshot _add;
    private readonly FunctionBlockSnapshot _valve;

    public SerializerTests()
    {
        _serializer = _wiring.Serializer;
        _main = new ProgramSnapshot(Guid.NewGuid(), NewName("Main"), Guid.NewGuid(), []);
        _add = new FunctionSnapshot(Guid.NewGuid(), NewName("Add"), Guid.NewGuid());
        _valve = new FunctionBlockSnapshot(Guid.NewGuid(), NewName("Valve"), Guid.NewGuid());
    }

    public void Dispose() => _wiring.Dispose();

    /// <summary>
    /// Paths go under a "new" subfolder, which is the folder the RemoveFiles test expects to find
    /// empty.
    /// </summary>
    private Name NewName(string name) => new(name, Path.Combine(_wiring.Folder, "new", name));

    private async Task SerializeAll()
    {
        // Streams are opened first so that serializing has a stream to append each snapshot to.
        foreach (var uniqueId in new[] { _main.UniqueId, _add.UniqueId, _valve.UniqueId })
            await _wiring.EventStore.Send(new CreateEventStream(uniqueId.ToString()));

        await _serializer.Send(new SerializeProgram(_main, _main.Name.FileName, MainSource));
        await _serializer.Send(new SerializeFunction(_add, _add.Name.FileName, AddSource));
        await _serializer.Send(new SerializeFunctionBlock(_valve, _valve.Name.FileName, ValveSource));
    }

    private async Task<bool[]> Saved(ProgramSnapshot main, FunctionSnapshot add, FunctionBlockSnapshot valve) =>
    [
        await _serializer.Ask<bool>(new HasProgramBeenSaved(main)),
        await _serializer.Ask<bool>(new HasFunctionBeenSaved(add)),
        await _serializer.Ask<bool>(new HasFunctionBlockBeenSaved(valve)),
    ];

    /// <summary>
    /// Maps a successful Result to its value and any failure to null, so a failed deserialization
    /// can be asserted with Assert.Null.
    /// </summary>
    private static Task<T?> ValueOf<T>(Task<Result<T>> result) where T : class =>
        result.Match(value => Task.FromResult<T?>(value), _ => Task.FromResult<T?>(null));

    /// <summary>
    /// Writes straight into the wiring folder, not the "new" subfolder, and returns the full path.
    /// </summary>
    private string WriteSource(string fileName, string source)
    {
        var path = Path.Combine(_wiring.Folder, fileName);
        File.WriteAllText(path, source);
        return path;
    }

    [Fact]
    public async Task Serialize_WritesTheSource_RecordsItAsSaved_AppendsItToItsStream_ThenOnSerialized()
    {
        bool? savedInCallback = null;

        await SerializeAll();
        // Asking HasProgramBeenSaved from inside the callback shows the saved mark is already set
        // when OnSerialized runs.
        await _serializer.Send(new SerializeProgram(_main, _main.Name.FileName, MainSource,
            async snapshot => savedInCallback = await _serializer.Ask<bool>(new HasProgramBeenSaved(snapshot))));

        Assert.True(savedInCallback);
        Assert.Equal(MainSource, File.ReadAllText(_main.Name.FileName + ".st"));
        Assert.Equal(AddSource, File.ReadAllText(_add.Name.FileName + ".st"));
        Assert.Equal(ValveSource, File.ReadAllText(_valve.Name.FileName + ".st"));
        Assert.Equal(AllSaved, await Saved(_main, _add, _valve));
        // Main was serialized twice, by SerializeAll and again here, so its stream holds the
        // snapshot twice. Valve's stream holds it once.
        Assert.Equal([_main, _main], _wiring.EventStore.ReadStream(_main.UniqueId.ToString())!);
        Assert.Equal([_valve], _wiring.EventStore.ReadStream(_valve.UniqueId.ToString())!);
        Assert.Empty(_wiring.Errors.Messages);
    }

    [Fact]
    public async Task Serialize_WhenTheWriteFails_GoesToTheErrorHandler_AndLeavesItUnsaved()
    {
        await SerializeAll();
        // Main.st is replaced by a directory of the same name: the directory is made under a
        // temporary name, the file deleted, and the directory moved into place, so writing the
        // source fails.
        Directory.CreateDirectory(_main.Name.FileName + ".st.tmp");
        File.Delete(_main.Name.FileName + ".st");
        Directory.Move(_main.Name.FileName + ".st.tmp", _main.Name.FileName + ".st");

        await _serializer.Send(new SerializeProgram(_main, _main.Name.FileName, MainSource));

        // The failure is reported once, and the saved mark left by SerializeAll is cleared rather
        // than kept.
        Assert.Single(_wiring.Errors.Messages);
        Assert.False(await _serializer.Ask<bool>(new HasProgramBeenSaved(_main)));
    }

    [Fact]
    public async Task Serialize_ToABareFileName_WritesIntoTheCurrentFolder()
    {
        // A name without a directory part is written relative to the current working directory.
        // The Guid suffix keeps it unique, and finally deletes it even when an assertion fails.
        var bareName = $"Bare{Guid.NewGuid():N}";
        try
        {
            await _serializer.Send(new SerializeProgram(_main, bareName, MainSource));

            Assert.Equal(MainSource, File.ReadAllText(bareName + ".st"));
        }
        finally
        {
            File.Delete(bareName + ".st");
        }
    }

    [Fact]
    public async Task Deserialize_ParsesTheSingleStFile_IntoANewSnapshotRecordedAsSaved()
    {
        var componentUId = Guid.NewGuid();
        var mainFile = WriteSource("Main.st", MainSource);
        var xmlFile = WriteSource("Main.xml", "<program/>");

        // The list also holds Main.xml, but only the .st file is parsed. The componentUId passed
        // in becomes the snapshot's ProgramComponentUId.
        var main = await ValueOf(_serializer.Ask<Result<ProgramSnapshot>>(new DeserializeProgram([xmlFile, mainFile], componentUId)));
        var add = await ValueOf(_serializer.Ask<Result<FunctionSnapshot>>(new DeserializeFunction([WriteSource("Add.st", AddSource)], componentUId)));
        var valve = await ValueOf(_serializer.Ask<Result<FunctionBlockSnapshot>>(new DeserializeFunctionBlock([WriteSource("Valve.st", ValveSource)], componentUId)));

        // The Name's file path is the .st path without its extension: Folder/Main.st gives
        // Folder/Main.
        Assert.Equal(new Name("Main", Path.Combine(_wiring.Folder, "Main")), main!.Name);
        // Main's source declares no variables, so the parsed program has none.
        Assert.Equal((componentUId, 0), (main.ProgramComponentUId, main.Variables.Count));
        Assert.Equal(new Name("Add", Path.Combine(_wiring.Folder, "Add")), add!.Name);
        Assert.Equal(new Name("Valve", Path.Combine(_wiring.Folder, "Valve")), valve!.Name);
        // Deserialized snapshots count as saved straight away.
        Assert.Equal(AllSaved, await Saved(main, add, valve));
    }

    [Fact]
    public async Task Deserialize_WithNoStFile_OrTextDeclaringNoSuchUnit_AnswersAFailure()
    {
        var xmlFile = WriteSource("Main.xml", "<program/>");
        var functionBlockFile = WriteSource("Valve.st", ValveSource);

        // An .xml-only list fails, and so does text that declares a different kind of unit: a
        // function block read as a program or as a function.
        Assert.Null(await ValueOf(_serializer.Ask<Result<ProgramSnapshot>>(new DeserializeProgram([xmlFile], Guid.NewGuid()))));
        Assert.Null(await ValueOf(_serializer.Ask<Result<ProgramSnapshot>>(new DeserializeProgram([functionBlockFile], Guid.NewGuid()))));
        Assert.Null(await ValueOf(_serializer.Ask<Result<FunctionSnapshot>>(new DeserializeFunction([functionBlockFile], Guid.NewGuid()))));
        Assert.Null(await ValueOf(_serializer.Ask<Result<FunctionBlockSnapshot>>(new DeserializeFunctionBlock([xmlFile], Guid.NewGuid()))));
    }

    [Fact]
    public async Task ReadSourceCodeFile_ReadsTheStFileBesideTheTemplate_OrAnswersNoneAndReportsTheFailure()
    {
        WriteSource("Main.st", MainSource);

        // The request names the .xml template and the serializer reads the .st file beside it.
        // Other.st does not exist, so that request answers None and reports one
        // FileNotFoundException.
        var source = await _serializer.Ask<Option<string>>(new ReadSourceCodeFile(Path.Combine(_wiring.Folder, "Main.xml")));
        var missing = await _serializer.Ask<Option<string>>(new ReadSourceCodeFile(Path.Combine(_wiring.Folder, "Other.xml")));

        Assert.Equal(MainSource, source.Unwrap());
        Assert.Null(missing.Match(text => text, () => null));
        Assert.IsType<FileNotFoundException>(Assert.Single(_wiring.Errors.Messages));
    }

    [Fact]
    public async Task HasBeenSaved_IsTrueOnlyWhileTheSnapshotEqualsTheOneWritten()
    {
        // Nothing reads as saved before serializing. Afterwards, snapshots that differ only in
        // Name read as unsaved, so saved means equal to the snapshot written, not merely sharing
        // its UniqueId.
        Assert.Equal(NoneSaved, await Saved(_main, _add, _valve));
        await SerializeAll();

        var renamed = NewName("Renamed");

        Assert.Equal(AllSaved, await Saved(_main, _add, _valve));
        Assert.Equal(NoneSaved, await Saved(_main with { Name = renamed }, _add with { Name = renamed }, _valve with { Name = renamed }));
    }

    [Fact]
    public async Task Rename_MovesTheFile_KeepsItSavedUnderTheNewFileName_ThenOnSuccess()
    {
        await SerializeAll();
        var outcomes = new Recorder();
        Task Succeed() => Task.Run(() => outcomes.Send("renamed"));
        // Appends "2": Folder/new/Main becomes Folder/new/Main2, so the source moves to Main2.st.
        string NewFileName(Name name) => name.FileName + "2";

        await _serializer.Send(new RenameProgramFile(_main.UniqueId, _main.Name.FileName, NewFileName(_main.Name), Succeed, outcomes.Send));
        await _serializer.Send(new RenameFunctionFile(_add.UniqueId, _add.Name.FileName, NewFileName(_add.Name), Succeed, outcomes.Send));
        await _serializer.Send(new RenameFunctionBlockFile(_valve.UniqueId, _valve.Name.FileName, NewFileName(_valve.Name), Succeed, outcomes.Send));

        // SpinUntil waits up to 5000 ms for all three outcomes, so the checks also hold if the
        // callbacks run after Send returns.
        Assert.True(SpinWait.SpinUntil(() => outcomes.Messages.Length == 3, 5000));
        Assert.Equal(["renamed", "renamed", "renamed"], outcomes.Messages);
        Assert.Equal(MainSource, File.ReadAllText(NewFileName(_main.Name) + ".st"));
        Assert.False(File.Exists(_main.Name.FileName + ".st"));
        // The saved mark follows the file: a snapshot carrying the new FileName reads as saved.
        Assert.Equal(
            AllSaved,
            await Saved(
                _main with { Name = _main.Name.WithFileName(NewFileName(_main.Name)) },
                _add with { Name = _add.Name.WithFileName(NewFileName(_add.Name)) },
                _valve with { Name = _valve.Name.WithFileName(NewFileName(_valve.Name)) }));
    }

    [Fact]
    public async Task Rename_OfANeverSavedComponent_ReachesOnFailure()
    {
        var failures = new Recorder();

        // Nothing was serialized, so each rename reports an InvalidOperationException to its
        // failure callback.
        await _serializer.Send(new RenameProgramFile(_main.UniqueId, "Main", "Main2", () => Task.CompletedTask, failures.Send));
        await _serializer.Send(new RenameFunctionFile(_add.UniqueId, "Add", "Add2", () => Task.CompletedTask, failures.Send));
        await _serializer.Send(new RenameFunctionBlockFile(_valve.UniqueId, "Valve", "Valve2", () => Task.CompletedTask, failures.Send));

        Assert.True(SpinWait.SpinUntil(() => failures.Messages.Length == 3, 5000));
        Assert.All(failures.Messages, ex => Assert.IsType<InvalidOperationException>(ex));
    }

    [Fact]
    public async Task RemoveFiles_DeletesTheStFile_AndForgetsTheSavedSnapshot()
    {
        await SerializeAll();

        await _serializer.Send(new RemoveProgramFiles(_main.Name.FileName, _main.UniqueId));
        await _serializer.Send(new RemoveFunctionFiles(_add.Name.FileName, _add.UniqueId));
        await _serializer.Send(new RemoveFunctionBlockFiles(_valve.Name.FileName, _valve.UniqueId));

        // Every file in the "new" folder is gone and all three components read as unsaved.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(_main.Name.FileName)!));
        Assert.Equal(NoneSaved, await Saved(_main, _add, _valve));
    }

    [Fact]
    public async Task ResetSaved_MakesEverythingOfThatKindReadAsUnsaved()
    {
        await SerializeAll();
        var reseted = false;

        // Only ResetSavedPrograms gets a completion callback. The other two are sent without one.
        await _serializer.Send(new ResetSavedPrograms(() => Task.FromResult(reseted = true)));
        await _serializer.Send(new ResetSavedFunctions());
        await _serializer.Send(new ResetSavedFunctionBlocks());

        Assert.True(reseted);
        Assert.Equal(NoneSaved, await Saved(_main, _add, _valve));
    }
}
