/*
 * Declares serializer messages that reset saved programs, functions or function blocks; only the
 * program reset carries an optional async callback.
 */
using FunctionalProgramming;
using StEditor.Application.Messages;

namespace StEditor.DAL.Messages;

internal class ResetSavedPrograms : ISerializerMessage
{
    internal ResetSavedPrograms(Func<Task>? onReseted = null)
    {
        OnReseted = onReseted;
    }

    internal Option<Func<Task>> OnReseted { get; }
}

internal class ResetSavedFunctions : ISerializerMessage;

internal class ResetSavedFunctionBlocks : ISerializerMessage;
