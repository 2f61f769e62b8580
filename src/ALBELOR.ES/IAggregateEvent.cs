using ALBELOR.MQ;
using System;

namespace ALBELOR.ES;

/// <summary>
/// Defines things needed by AggregateEvents
/// </summary>
public interface IAggregateEvent : IEvent, IMessage, IInfrastructureEvent, IAggregateMessage
{
    /// <summary>
    /// Aggregate this event belongs to. JSONFileStore groups events per aggregate by this value.
    /// </summary>
    Guid ID { get; }
}

/// <summary>
/// Defines IAggregateEvent for the aggregate type it was raised for
/// </summary>
public interface IAggregateEvent<T> : IAggregateEvent, IInfrastructureEvent<T>
{
}
