using ALBELOR.MQ;

namespace ALBELOR.ES;

/// <summary>
/// Defines a command sent to an aggregate
/// </summary>
public interface IAggregateCommand : ICommand, IAggregateMessage
{
}

/// <summary>
/// Defines IAggregateCommand for the aggregate type it is sent to
/// </summary>
public interface IAggregateCommand<T> : IAggregateCommand, IAggregateMessage<T>
{
}
