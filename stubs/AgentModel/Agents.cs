/*
 * Small replacement for the AgentModel library, which no registry serves: agents that hand each
 * message to the handler registered for its type. Written from its callers. A message is handled
 * on the sender's own flow, with no queue, so a handler's callback may send to or ask the same
 * agent.
 */
using AgentModel.Contract;

namespace AgentModel.Implementations
{
    public abstract class BaseReplyAgent<TMessage> : IAgent<TMessage>
    {
        private readonly Dictionary<Type, Func<TMessage, Task<object?>>> _handlers = [];
        private readonly IAgent<Exception> _errorHandler;

        protected BaseReplyAgent(IAgent<Exception> errorHandler, IAgent<LogMessage>? logAgent = null)
        {
            _errorHandler = errorHandler;
        }

        /// <summary>
        /// An exception from the handler, or a message with no handler, goes to the error handler.
        /// </summary>
        public async Task Send(TMessage message)
        {
            try
            {
                await Dispatch(message);
            }
            catch (Exception ex)
            {
                await _errorHandler.Send(ex);
            }
        }

        /// <summary>
        /// The ask handler's answer; an exception from it, or a message with no handler, reaches the
        /// asker.
        /// </summary>
        public async Task<TResult> Ask<TResult>(TMessage message) => ((TResult?)await Dispatch(message))!;

        protected void RegisterHandler<T>(Action<T> handler) where T : TMessage =>
            Register<T>(message =>
            {
                handler(message);
                return Task.FromResult<object?>(null);
            });

        protected void RegisterHandler<T>(Func<T, Task> handler) where T : TMessage =>
            Register<T>(async message =>
            {
                await handler(message);
                return null;
            });

        protected void RegisterAskHandler<T, TResult>(Func<T, TResult> handler) where T : TMessage =>
            Register<T>(message => Task.FromResult<object?>(handler(message)));

        protected void RegisterAskHandler<T, TResult>(Func<T, Task<TResult>> handler) where T : TMessage =>
            Register<T>(async message => await handler(message));

        private void Register<T>(Func<T, Task<object?>> handler) where T : TMessage =>
            _handlers[typeof(T)] = message => handler((T)message!);

        private Task<object?> Dispatch(TMessage message) =>
            _handlers.TryGetValue(message!.GetType(), out var handler)
                ? handler(message)
                : throw new InvalidOperationException($"{GetType().Name} has no handler for {message.GetType().Name}.");
    }
}

namespace AgentModel
{
    using AgentModel.Implementations;

    public sealed record LogMessage;

    /// <summary>
    /// An agent that answers queries over aggregates it keeps and takes no commands.
    /// </summary>
    public abstract class ReadOnlyRepositoryAgent<TAggregate, TKey>(IAgent<Exception> errorHandler, IAgent<LogMessage>? logAgent)
        : BaseReplyAgent<object>(errorHandler, logAgent);

    /// <summary>
    /// An agent that keeps aggregates and takes commands and queries about them.
    /// </summary>
    public abstract class RepositoryAgent<TAggregate, TKey>(IAgent<Exception> errorHandler, IAgent<LogMessage>? logAgent)
        : ReadOnlyRepositoryAgent<TAggregate, TKey>(errorHandler, logAgent);

    /// <summary>
    /// The base of an aggregate: keeps the domain events it has recorded until they are passed on.
    /// </summary>
    public abstract class AggregateRoot
    {
        private readonly List<object> _recordedEvents = [];

        public void RecordEvent(object domainEvent) => _recordedEvents.Add(domainEvent);

        internal IReadOnlyList<object> RecordedEvents => _recordedEvents;

        internal void ClearRecordedEvents() => _recordedEvents.Clear();
    }

    /// <summary>
    /// Passes domain events on to the agent given to it.
    /// </summary>
    public sealed class DomainEventHandler(IAgent<object> receiver)
    {
        public Task Send(object domainEvent) => receiver.Send(domainEvent);

        /// <summary>
        /// Passes on, in order, the events the aggregate has recorded, then clears them.
        /// </summary>
        public async Task SendAllRecordedEvents(AggregateRoot aggregate)
        {
            foreach (var domainEvent in aggregate.RecordedEvents)
                await Send(domainEvent);

            aggregate.ClearRecordedEvents();
        }
    }
}
