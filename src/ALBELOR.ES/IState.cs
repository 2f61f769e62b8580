using ALBELOR.MQ;
using System;

namespace ALBELOR.ES;

/// <summary>
/// Defines an object that behaves like a database row but can use the system's IAggregateMessage physical data transfer model as a result...
/// </summary>
public interface IState : IMessage
{
    /// <summary>
    /// Init-only, so a state's ID is fixed once the object is built.
    /// </summary>
    Guid ID { get; init; }
}
