using ALBELOR.MQ;

namespace ALBELOR.ES;

/// <summary>
/// Defines an event raised in the context of an aggregate
/// </summary>
public interface IInfrastructureEvent : IEvent, IAggregateMessage
{
}

/// <summary>
/// Defines IInfrastructureEvent for the aggregate type it was raised for
/// </summary>
public interface IInfrastructureEvent<T> : IInfrastructureEvent, IAggregateMessage<T>
{
}
