/*
 * Small replacement for the AgentModel library, which no registry serves: the contracts that the
 * data-access layer's agents are reached through. Written from its callers.
 */
using AgentModel.Messages.EventStore;

namespace AgentModel.Contract;

public interface IAgent<in T>
{
    /// <summary>
    /// Completes when the agent has handled the message.
    /// </summary>
    Task Send(T message);
}

public interface IEventStore : IAgent<IEventStoreMessage>;
