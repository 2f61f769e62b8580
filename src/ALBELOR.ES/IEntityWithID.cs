using System;

namespace ALBELOR.ES;

/// <summary>
/// Defines an entity that is identified by a Guid
/// </summary>
public interface IEntityWithID
{
    /// <summary>
    /// Identity here is a bare Guid, unlike the typed AggregateID&lt;T&gt; carried by aggregate
    /// messages.
    /// </summary>
    Guid ID { get; }
}
