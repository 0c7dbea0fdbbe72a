/*
 * Wires the data-access layer as a caller does: creates a program named Main, has the serializer
 * write its source into the folder given as the argument, reads that file back, and lists the
 * elementary variable types.
 */
using AgentModel.Contract;
using AgentModel.Implementations;
using FunctionalProgramming;
using StEditor.Application;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.Domain;
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Messages;
using StEditor.Application.Messages.ProgramCodeRepository;
using StEditor.Application.Messages.VariableTypeRepository;

namespace StEditor.DAL.Example;

internal static class Example
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: dotnet run --project example -- <folder>");
            return 1;
        }

        var console = new ConsoleAgent();
        var eventStore = new InMemoryEventStore(console);
        var serializer = new Serializer(console, console, eventStore, new FileSystemService(), new ParseSourceCodeService());
        var programs = new ProgramRepository(console, console, eventStore, serializer);
        var variableTypes = new VariableTypeRepository(console, console);

        var fileName = Path.Combine(args[0], "Main");
        var program = Program.FromSnapshot(new ProgramSnapshot(Guid.NewGuid(), new Name("Main", fileName), Guid.NewGuid(), []));
        await programs.Send(new CreateProgram(program, null, snapshot =>
            serializer.Send(new SerializeProgram(snapshot, fileName, "PROGRAM Main\nVAR\n    count : INT;\nEND_VAR\nEND_PROGRAM\n"))));

        await serializer.Ask<Result<ProgramSnapshot>>(new DeserializeProgram([fileName + ".st"], Guid.NewGuid()))
            .Match(
                async snapshot =>
                {
                    Console.WriteLine(snapshot.Name.Value);
                    Console.WriteLine($"saved: {await serializer.Ask<bool>(new HasProgramBeenSaved(snapshot))}");
                },
                console.Send);

        foreach (var name in await variableTypes.Ask<string[]>(new LoadAllVariableTypeNames()))
            Console.WriteLine(name);

        return 0;
    }
}

/// <summary>
/// Prints what it is sent: the exceptions of the agents whose error handler it is.
/// </summary>
internal sealed class ConsoleAgent : IAgent<object>
{
    public Task Send(object message)
    {
        Console.Error.WriteLine(message);
        return Task.CompletedTask;
    }
}
