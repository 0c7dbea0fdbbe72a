/*
 * Small replacement for the AgentModel library, which no registry serves: an event store that
 * keeps, in memory, each named stream's appended snapshots in order. Written from its callers.
 */
using AgentModel.Contract;
using AgentModel.Messages.EventStore;

namespace AgentModel.Messages.EventStore
{
    public interface IEventStoreMessage;

    public sealed record CreateEventStream(string StreamName) : IEventStoreMessage;

    public sealed record RemoveEventStream(string StreamName) : IEventStoreMessage;

    public sealed record AppendSnapshotToStream(string StreamName, object Snapshot) : IEventStoreMessage;
}

namespace AgentModel.Implementations
{
    /// <summary>
    /// Creating a stream that exists, or appending to one that does not, is an error for the
    /// error handler.
    /// </summary>
    public sealed class InMemoryEventStore : BaseReplyAgent<IEventStoreMessage>, IEventStore
    {
        private readonly Dictionary<string, List<object>> _streams = [];

        public InMemoryEventStore(IAgent<Exception> errorHandler) : base(errorHandler)
        {
            RegisterHandler<CreateEventStream>(c => _streams.Add(c.StreamName, []));
            RegisterHandler<RemoveEventStream>(c => _streams.Remove(c.StreamName));
            RegisterHandler<AppendSnapshotToStream>(c => _streams[c.StreamName].Add(c.Snapshot));
        }

        /// <summary>
        /// The stream's snapshots in the order they were appended, or null when there is no such
        /// stream.
        /// </summary>
        public IReadOnlyList<object>? ReadStream(string streamName) => _streams.GetValueOrDefault(streamName);
    }
}
