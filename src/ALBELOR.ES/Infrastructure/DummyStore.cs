using ALBELOR.MQ;

namespace ALBELOR.ES;

/// <summary> This is a demonstration only class, NOT intended for production. </summary>
public class DummyStore : IStore
{
    bool StoreEvents;

    /// <summary> Complete sequence of events performed by the system. </summary>
    readonly List<IEvent> _Events;
    /// <summary> Per aggregate root, complete sequence of events performed on it. </summary>
    readonly Dictionary<Guid, List<IEvent>> _EventsById;
    /// <summary> Projection of the aggregate root's state resulting from the sequence of its associated events. </summary>
    readonly Dictionary<(Guid, Type), IState> _States;



    /// <param name="storeEvents"> If set to <i>False</i>, this store will NOT keep the sequence of raised events, 
    /// but will still store projected states for the aggregates. </param>
    public DummyStore(bool storeEvents = true)
    {
        StoreEvents = storeEvents;
        _Events = new();
        _EventsById = new();

        _States = new();
    }



    public IEnumerable<IEvent> GetAllEvents()
    {
        // Count is read once, so events written during enumeration are not yielded and do not
        // break the loop.
        for (int count = _Events.Count, i = 0; i < count; i++)
            yield return _Events[i];
    }

    public IEnumerable<IEvent> GetEvents(Guid id) => 
        _EventsById.GetValueOrDefault(id) ?? [];

    /// <summary>
    /// The key includes typeof(T), so a state must be read with the same T it was written with; one
    /// id can hold one state per type.
    /// </summary>
    public T GetState<T>(Guid id) where T : IState => (T)_States.GetValueOrDefault((id, typeof(T)));


    public void WriteEvent(IEvent @event)
    {
        // With storeEvents false nothing is recorded, neither in the global list nor per
        // aggregate.
        if (!StoreEvents) return;

        _Events.Add(@event);

        if (@event is IAggregateEvent ae)
        {
            if (!_EventsById.TryGetValue(ae.ID, out var set))
                _EventsById.Add(ae.ID, set = new());

            set.Add(@event);
        }
    }
    public void WriteState<T>(T state) where T : IState
    {
        // Overwrites any earlier state for the same id and type; only the latest projection is
        // kept.
        _States[(state.ID, typeof(T))] = state;
    }


    public void Dispose() { }
}
