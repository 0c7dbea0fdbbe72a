/*
 * Defines the serializer messages that reset saved programs, functions and function blocks. Only
 * the program reset carries an optional callback.
 */
using FunctionalProgramming;
using StEditor.Application.Messages;

namespace StEditor.DAL.Messages
{
    internal class ResetSavedPrograms : ISerializerMessage
    {
        internal Option<Func<Task>> OnReseted { get; }

        internal ResetSavedPrograms(Func<Task>? onReseted = null)
        {
            this.OnReseted = onReseted;
        }
    }

    internal class ResetSavedFunctions : ISerializerMessage
    {

    }

    internal class ResetSavedFunctionBlocks : ISerializerMessage
    {

    }
}
