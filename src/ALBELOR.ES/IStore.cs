using ALBELOR.MQ;
using System;
using System.Collections.Generic;

namespace ALBELOR.ES;

/// <summary>
/// Defines methods for manipulating a store (presumably a database)
/// </summary>
public interface IStore : IDisposable
{
    /// <summary>
    /// GetAllEvents is unfiltered; GetEvents narrows to one id. The store is IDisposable, so its
    /// owner disposes it.
    /// </summary>
    IEnumerable<IEvent> GetAllEvents();

    IEnumerable<IEvent> GetEvents(Guid id);

    void WriteEvent(IEvent @event);

    T GetState<T>(Guid id) where T : IState;

    void WriteState<T>(T state) where T : IState;
}
