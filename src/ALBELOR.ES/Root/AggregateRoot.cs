/*
 * Base for aggregates: holds an identity and a version, and subclasses apply events to update
 * their state.
 */
using ALBELOR.MQ;

namespace ALBELOR.ES;

public abstract class AggregateRoot<T>
{
    public AggregateID<T> ID;
    public int Version { get; internal set; }

    public abstract void Apply(IEvent @event);

    public AggregateRoot() { }
    public AggregateRoot(AggregateID<T> id) => this.ID = id;
}
