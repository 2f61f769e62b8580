/*
 * Rebuilds aggregates by replaying their stored events, and forwards event and state writes to the
 * IStore. With caching on, Put stores an aggregate under its ID, Get returns it when it is of the
 * requested type, and Write or Invalidate drops it so the next Get replays from the store. Get
 * never fills the cache itself.
 */
using ALBELOR.MQ;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace ALBELOR.ES;

public class Repository : IRepository
{
    private readonly IStore _Store;
    private readonly bool _UseCache;
    private readonly List<Timer> Timers = new();

    private readonly Dictionary<Guid, Object> Cache = new();

    public Repository(IStore store, bool useCache = false)
    {
        _Store = store;
        _UseCache = useCache;
    }

    public T Get<T>(AggregateID<T> id) where T : class, new()
        => Get<T>(id.ID);

    public T Get<T>(Guid id) where T : class, new()
    {
        // A cached object of another type is ignored, and the aggregate is rebuilt.
        if (_UseCache && Cache.TryGetValue(id, out var o)
            && o is T typed)
        {
            return typed;
        }
        // Each stored event is applied in order and bumps Version, so three events leave Version
        // three above its starting value; an ID with no events returns the newly constructed T.
        var aggregate = new T();
        var aggr = aggregate as AggregateRoot<T>;
        foreach (var evnt in _Store.GetEvents(id))
        {
            aggr!.Apply(evnt);
            aggr.Version++;
        }
        return aggregate;
    }

    public void Put<T>(T aggregate) where T : class, new()
    {
        if (_UseCache &&
            aggregate is AggregateRoot<T> ar)
        {
            // Keyed by the Guid inside the aggregate's AggregateID, the same key that Get, Write
            // and Invalidate use.
            Cache[ar.ID.ID] = aggregate;
        }
    }

    public T? GetState<T>(Guid id) where T : IState
        => _Store.GetState<T>(id);

    public void SetState<T>(T state) where T : IState
        => _Store.WriteState(state);

    public void Invalidate(Guid aggregateID)
    {
        if (_UseCache)
        {
            Cache.Remove(aggregateID);
        }
    }

    public void Write(IEvent @event)
    {
        _Store.WriteEvent(@event);
        // Dropping the cached copy after a write makes the next Get replay the events including
        // the new one.
        if (_UseCache && @event is IAggregateEvent ae)
        {
            Cache.Remove(ae.ID);
        }
    }

    public void AddWorkerTimer(Timer timer)
    {
        Timers.Add(timer);
    }
}
