using System.Collections.Concurrent;
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using StEditor.Application;
using StEditor.Application.ApplicationLayer;

namespace StEditor.DAL.Tests;

/// <summary>
/// Collects what it is sent: the error handler's exceptions, or the domain events passed on.
/// </summary>
internal sealed class Recorder : IAgent<object>
{
    private readonly ConcurrentQueue<object> _messages = new();

    public object[] Messages => _messages.ToArray();

    public Task Send(object message)
    {
        _messages.Enqueue(message);
        return Task.CompletedTask;
    }
}

/// <summary>
/// The agents wired as the example wires them, over a temporary folder.
/// </summary>
internal sealed class Wiring : IDisposable
{
    public Wiring()
    {
        EventStore = new InMemoryEventStore(Errors);
        Serializer = new Serializer(Errors, Errors, EventStore, new FileSystemService(), new ParseSourceCodeService());
    }

    public Recorder Errors { get; } = new();
    public Recorder Events { get; } = new();
    public InMemoryEventStore EventStore { get; }
    public Serializer Serializer { get; }
    public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;
    public DomainEventHandler Handler => new(Events);

    public void Dispose() => Directory.Delete(Folder, true);
}
