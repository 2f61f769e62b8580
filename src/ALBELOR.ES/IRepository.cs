using ALBELOR.MQ;
using System;
using System.Threading;

namespace ALBELOR.ES;

/// <summary>
/// Defines methods related to managing Aggregates (generic), Events (via the embedded IStore)
/// </summary>
public interface IRepository
{
    /// <summary>
    /// The new() constraint lets implementations construct T themselves instead of needing a
    /// caller-supplied instance.
    /// </summary>
    T Get<T>(Guid id) where T : class, new();

    void Write(IEvent @event);

    void Put<T>(T aggregate) where T : class, new();

    void Invalidate(Guid aggregateID);

    T GetState<T>(Guid id) where T : IState;

    void SetState<T>(T state) where T : IState;

    void AddWorkerTimer(Timer timer);
}
