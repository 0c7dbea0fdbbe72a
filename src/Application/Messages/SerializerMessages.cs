/*
 * Messages to the serializer, all tagged with ISerializerMessage: read a source file, ask whether
 * a component is saved, rename or remove its files, write its source, and read it back into a
 * snapshot. Each kind of request comes in one form per unit kind: program, function and function
 * block. Rename commands report through success and failure callbacks, while writing takes an
 * optional callback.
 */
using StEditor.Application.Domain.Function;
using StEditor.Application.Domain.FunctionBlock;
using StEditor.Application.Domain.ProgramCode;

namespace StEditor.Application.Messages;

/// <summary>
/// A marker with no members; it only groups the message types the serializer accepts.
/// </summary>
public interface ISerializerMessage;

/// <summary>
/// Asks for the text of the ".st" file beside the template file name.
/// </summary>
public sealed record ReadSourceCodeFile(string FileNameTemplate) : ISerializerMessage;

public sealed record HasProgramBeenSaved(ProgramSnapshot Program) : ISerializerMessage;

public sealed record HasFunctionBeenSaved(FunctionSnapshot Function) : ISerializerMessage;

public sealed record HasFunctionBlockBeenSaved(FunctionBlockSnapshot FunctionBlock) : ISerializerMessage;

/// <summary>
/// Both callbacks are required, so a caller always says what happens on success and on failure.
/// </summary>
public sealed record RenameProgramFile(
    Guid ProgramUId,
    string OldFileName,
    string NewFileName,
    Func<Task> OnSuccess,
    Func<Exception, Task> OnFailure) : ISerializerMessage;

public sealed record RenameFunctionFile(
    Guid FunctionUId,
    string OldFileName,
    string NewFileName,
    Func<Task> OnSuccess,
    Func<Exception, Task> OnFailure) : ISerializerMessage;

public sealed record RenameFunctionBlockFile(
    Guid FunctionBlockUId,
    string OldFileName,
    string NewFileName,
    Func<Task> OnSuccess,
    Func<Exception, Task> OnFailure) : ISerializerMessage;

/// <summary>
/// A class, not a record, so two removals with equal fields are not equal; the constructor's
/// FileName and UniqueId are exposed as TemplateFileName and ProgramCodeUId.
/// </summary>
public sealed class RemoveProgramFiles(string FileName, Guid UniqueId) : ISerializerMessage
{
    public string TemplateFileName { get; } = FileName;
    public Guid ProgramCodeUId { get; } = UniqueId;
}

public sealed class RemoveFunctionFiles(string FileName, Guid UniqueId) : ISerializerMessage
{
    public string TemplateFileName { get; } = FileName;
    public Guid FunctionUId { get; } = UniqueId;
}

public sealed class RemoveFunctionBlockFiles(string FileName, Guid UniqueId) : ISerializerMessage
{
    public string TemplateFileName { get; } = FileName;
    public Guid FunctionBlockUId { get; } = UniqueId;
}

/// <summary>
/// Writes the source to FileName with the extension ".st".
/// </summary>
public sealed record SerializeProgram(
    ProgramSnapshot ProgramSnapshot,
    string FileName,
    string SourceCode,
    Func<ProgramSnapshot, Task>? OnSerialized = null) : ISerializerMessage;

/// <summary>
/// Unlike the rename commands, leaving out OnSerialized is allowed; it defaults to null.
/// </summary>
public sealed record SerializeFunction(
    FunctionSnapshot FunctionSnapshot,
    string FileName,
    string SourceCode,
    Func<FunctionSnapshot, Task>? OnSerialized = null) : ISerializerMessage;

public sealed record SerializeFunctionBlock(
    FunctionBlockSnapshot FunctionBlockSnapshot,
    string FileName,
    string SourceCode,
    Func<FunctionBlockSnapshot, Task>? OnSerialized = null) : ISerializerMessage;

/// <summary>
/// Reads the single ".st" file among FileNames into a snapshot for the component.
/// </summary>
public sealed record DeserializeProgram(IEnumerable<string> FileNames, Guid ComponentUId) : ISerializerMessage;

public sealed record DeserializeFunction(IEnumerable<string> FileNames, Guid ComponentUId) : ISerializerMessage;

public sealed record DeserializeFunctionBlock(IEnumerable<string> FileNames, Guid ComponentUId) : ISerializerMessage;
