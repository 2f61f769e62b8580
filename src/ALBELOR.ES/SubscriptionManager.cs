using ALBELOR.Logging;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace ALBELOR.ES;

/// <summary>
/// Manages the registration of message subscriptions in the message bus.
/// It also spawns the projection instances and injects them into the target objects.
/// </summary>
/// <remarks>
/// The run method should be called once at the start of the host process,
/// then it is possible to get projection instances from it and use message commands in it to
/// inject them into the target.
/// Besides, there is the help method <see cref="BuildCommandHandler"/> to easily construct a message handler for a given command.
/// <br/>
/// NOTE: A DI container is not used for simplicity, since classes of this library do not have a life cycle.
/// </remarks>
public class SubscriptionManager(IRepository repository, ALBELOR.MQ.IMessageBus bus)
{
    private const BindingFlags InstanceNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
    private static BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private readonly IRepository _Repository = repository;
    private readonly ALBELOR.MQ.IMessageBus _Bus = bus;
    /// <summary>
    /// Types handled by earlier Run calls; they are excluded below, so another Run only processes
    /// new types.
    /// </summary>
    private readonly List<Type> RegisteredTypes = [];
    /// <summary>
    /// Keyed by the concrete projection type; also the pool that fills constructor parameters of
    /// projections, process managers and workers.
    /// </summary>
    private readonly Dictionary<Type, object> FinishedProjections = [];

    /// <summary>
    /// This should be called once at the start of the host process.
    /// If not a list of target types is given (projections and aggregates), it will use the calling assembly.
    /// </summary>
    /// <param name="store">the event store implementation</param>
    /// <param name="targetTypes">the types to be registered</param>
    public void Run(IStore store, IEnumerable<Type>? targetTypes = null)
    {
        Log.Info("subscription manager run started");
        var start = Stopwatch.GetTimestamp();
        // Guards against a second subscription on repeated Run calls, which would send every batch
        // twice.
        if (!RegisteredTypes.Contains(typeof(BatchCommand)))
        {
            _Bus.Subscribe<BatchCommand>(SendCommands);
            RegisteredTypes.Add(typeof(BatchCommand));
        }
        var types = targetTypes == null ? Assembly.GetCallingAssembly().GetTypes() : [.. targetTypes];
        // Except also drops duplicate types; abstract types are skipped since they cannot be
        // instantiated.
        var target = types.Except(RegisteredTypes).Where(t => !t.IsAbstract).ToArray();
        // A type counts as a projection only if it derives from Projection of itself, e.g. class
        // Orders : Projection<Orders>.
        var projectionTypes = target.Where(t => typeof(Projection<>).MakeGenericType(t).IsAssignableFrom(t)).ToArray();
        // Projections come first. Process managers and workers get projection instances in their
        // constructors and throw if one is missing. The replay in InitProjections reaches only
        // handlers subscribed before it, not those subscribed later in this call.
        InitProjections(projectionTypes, store);
        foreach (var projProcMngr in target.Where(typeof(ProjectionBasedProcessManager).IsAssignableFrom))
        {
            InitProjProcessManager(projProcMngr);
        }
        var aggregateTypes = target.Where(t => typeof(AggregateRoot<>).MakeGenericType(t).IsAssignableFrom(t)).ToArray();
        foreach (var aggregate in aggregateTypes)
        {
            SubscribeAggregateCommands(aggregate);
        }
        var procMngrTypes = target.Where(typeof(ProcessManager).IsAssignableFrom).ToArray();
        foreach (var procMngr in procMngrTypes)
        {
            SubscribeProcessManagerEvents(procMngr);
        }
        foreach (var listener in target.Where(typeof(Listener).IsAssignableFrom).ToArray())
        {
            SubscribeListenerEvents(listener);
        }
        var workerTypes = target.Where(typeof(Worker).IsAssignableFrom).ToArray();
        foreach (var workerType in workerTypes)
        {
            InitWorkers(workerType);
        }
        // Types are marked only after every step succeeded; if one throws, a later Run takes up
        // all of this call's types again.
        this.RegisteredTypes.AddRange(target);
        Log.Info($"subscription manager run finished in {Stopwatch.GetElapsedTime(start)}");
    }

    /// <summary>
    /// Injects the spawned and hydrated projection instances into all public properties of the given object.
    /// </summary>
    /// <param name="target">the object to be injected</param>
    /// <exception cref="Exception">if calling <see cref="Run"/> was omitted</exception>
    public void InjectProjections(object target)
    {
        // A Run that found no projection types also leaves the map empty, so this throws then as
        // well.
        if (this.FinishedProjections.Count == 0)
        {
            throw new Exception("no projection instances found, did you forget to call Run first?");
        }
        // Only public properties; for a static one the target argument is ignored.
        var injectProps = target.GetType().GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance);
        foreach (var (type, instance) in FinishedProjections)
        {
            // The property type must equal the projection type exactly; a property typed as an
            // interface or base class stays untouched, and only the first match is set.
            injectProps.FirstOrDefault(p => p.PropertyType == type)?.SetValue(target, instance);
        }
    }

    /// <summary>
    /// Finds a hydrated projection instance by its generic type and returns it to the caller.
    /// </summary>
    /// <typeparam name="T">the projection type</typeparam>
    /// <returns>the projection instance</returns>
    /// <exception cref="ArgumentException">projection type not found</exception>
    public T Get<T>()
    {
        // Lookup by exact type, so asking for an interface or base class of a projection throws.
        if (!this.FinishedProjections.TryGetValue(typeof(T), out var instance))
        {
            throw new ArgumentException($"projection of type {typeof(T).FullName} not found");
        }
        return (T)instance;
    }

    private void InitProjections(IEnumerable<Type> projectionTypes, IStore store)
    {
        var projectedEvents = new HashSet<Type>();

        void initProjection(Type type)
        {
            // Skips built projections, so the passes below and repeated Run calls create at most
            // one instance per type.
            if (this.FinishedProjections.ContainsKey(type)) return;
            // False means a constructor parameter has no built projection yet; the outer loop
            // tries again on its next pass.
            if (!TryCreateInstanceWithProjectionParameters(type, out var instance)) return;
            if (instance is null) throw new Exception("error while creating projection instance");
            // Every projection needs a static Instance property, possibly on a base class; without
            // it this throws NullReferenceException.
            type.GetProperty("Instance", StaticFlags | BindingFlags.FlattenHierarchy)!.SetValue(null, instance);
            // SubscribeProjectionEvents is an iterator: subscriptions happen only while the
            // foreach below enumerates it.
            var events = SubscribeProjectionEvents(type, instance);
            foreach (var e in events) projectedEvents.Add(e);
            this.FinishedProjections.Add(type, instance);
        }

        // initialize all projections so that all projection instances are available
        projectionTypes = [.. projectionTypes];
        // Each pass builds every projection whose constructor arguments already exist. Example: A
        // needs B, listed as [A, B]: pass 1 builds B, pass 2 builds A.
        var target = projectionTypes.Count();
        while (this.FinishedProjections.Count != target)
        {
            var count = this.FinishedProjections.Count;
            // initialize the not initialized projections
            foreach (var type in projectionTypes) initProjection(type);
            // A pass without progress means a cycle or a constructor parameter that no projection
            // satisfies.
            if (count == this.FinishedProjections.Count) throw new Exception("could not instantiate all projections, check for possible circular references");
        }

        // trigger projection events in bus (projections are hydrated before)
        var stats = new Dictionary<Type, (int EventCount, TimeSpan ProcessTime)>();
        // Only event types handled by a projection of this call are replayed. They go through the
        // bus, so every current subscriber of that type receives them.
        foreach (var e in store.GetAllEvents())
        {
            var type = e.GetType();
            if (projectedEvents.Contains(type))
            {
                var start = Stopwatch.GetTimestamp();
                _Bus.Publish(e);
                var loaded = stats.GetValueOrDefault(type);
                stats[type] = (loaded.EventCount + 1, loaded.ProcessTime + Stopwatch.GetElapsedTime(start));
            }
        }
        PrintStats(stats);

        // trigger projection onInit methods
        foreach (var projection in this.FinishedProjections.Values) projection.GetType().GetMethod("OnInit", InstanceNonPublic)?.Invoke(projection, null);
    }

    private static void PrintStats(Dictionary<Type, (int EventCount, TimeSpan ProcessTime)> stats)
    {
        // Also needed because Aggregate without a seed throws on an empty sequence.
        if (stats.Count == 0) return;
        var result = new StringBuilder();
        var sum = stats.Values.Aggregate((acc, item) => (acc.EventCount + item.EventCount, acc.ProcessTime + item.ProcessTime));
        result.AppendLine($"projections hydrated with {sum.EventCount} events in {sum.ProcessTime:g}");
        const int limit = 10;
        result.AppendLine($"top {limit} events by count:");
        foreach (var kvp in stats.OrderByDescending(kvp => kvp.Value.EventCount).Take(limit))
            AppendProjectionStatsLine(kvp, result);
        result.AppendLine($"top {limit} events by elapsed time:");
        foreach (var kvp in stats.OrderByDescending(kvp => kvp.Value.ProcessTime).Take(limit))
            AppendProjectionStatsLine(kvp, result);
        Log.Info(result.ToString());
    }

    private static void AppendProjectionStatsLine(KeyValuePair<Type, (int EventCount, TimeSpan ProcessTime)> kvp, StringBuilder result)
    {
        // EventCount is at least 1, since entries only exist after a publish. Example: 4 events in
        // 2 s give 0.5 s each.
        result.AppendLine($"    {kvp.Value.EventCount}x {kvp.Key.Name} in {kvp.Value.ProcessTime:g} ({kvp.Value.ProcessTime / kvp.Value.EventCount:g} each)");
    }

    // handles projections with references to other projections within the constructor (usually by interface)
    private bool TryCreateInstanceWithProjectionParameters(Type type, [NotNullWhen(true)] out object? instance)
    {
        instance = null;
        var constructors = type.GetConstructors();
        // Also throws when there is no public constructor.
        if (constructors.Length != 1) throw new Exception("multiple constructors found");
        var constructor = constructors[0];
        var parameters = constructor.GetParameters();
        // Parameters are matched by IsInstanceOfType, typically by interface; a parameterless
        // constructor always succeeds.
        if (parameters.Length != 0 && !parameters.All(p => this.FinishedProjections.Values.Any(p.ParameterType.IsInstanceOfType))) return false;
        // If several projections fit one parameter, the first in dictionary order is taken.
        instance = constructor.Invoke(parameters.Select(p => this.FinishedProjections.Values.FirstOrDefault(p.ParameterType.IsInstanceOfType)).ToArray());
        return true;
    }

    // Publishes commands from a BatchCommand to the message bus.
    private void SendCommands(BatchCommand batchCommand)
    {
        foreach (var command in batchCommand.Commands)
        {
            // Null entries are skipped. With ContinueOnException a failing command is dropped and
            // the rest are still sent. Without it, the first failure ends the batch, and commands
            // sent before it stay sent.
            try { if (command is not null) _Bus.Send(command); }
            catch (Exception) { if (!batchCommand.ContinueOnException) throw; }
        }
    }

    private void InitProjProcessManager(Type procMngrType)
    {
        // find all event methods in state and projection
        if (!TryCreateInstanceWithProjectionParameters(procMngrType, out var instance)) throw new Exception($"missing projections to create {procMngrType} instance");
        var handlePMEvent = typeof(SubscriptionManager).GetMethod(nameof(BuildStaticEventHandler), InstanceNonPublic)!;
        foreach (var (method, eventType) in GetEventMethodsOfProcessManager(procMngrType).ToArray())
        {
            // Open instance delegate (null target): the process manager instance is passed as the
            // first argument on each call.
            var methodDelegate = Delegate.CreateDelegate(typeof(Func<,,>).MakeGenericType(procMngrType, eventType, method.ReturnType), null, method);
            // One instance serves all events; no state is loaded or saved, unlike routed process
            // managers.
            var handler = (Action<object?>)handlePMEvent.MakeGenericMethod(procMngrType, eventType).Invoke(this, [instance, methodDelegate])!;
            _Bus.Subscribe(eventType, handler);
        }
    }

    private void SubscribeAggregateCommands(Type aggregateType)
    {
        var handleCommandMethod = typeof(SubscriptionManager).GetMethod(nameof(BuildCommandHandler), InstanceNonPublic)!;
        var methods = GetCommandMethodsOfAggregate(aggregateType).ToArray();
        foreach (var (method, commandType) in methods)
        {
            // Open instance delegate; the aggregate is fetched from the repository per command.
            var commandHandler = Delegate.CreateDelegate(typeof(Func<,,>).MakeGenericType(aggregateType, commandType, method.ReturnType), null, method);
            var handler = (Action<object?>)handleCommandMethod.MakeGenericMethod(aggregateType, commandType).Invoke(this, [commandHandler])!;
            _Bus.Subscribe(commandType, handler);
        }
    }

    // finds all methods (public & private) of the projection class and adds them as event handler (class must inherit from Projection and implement 1 IEvent parameter)
    // note that within inherited classes, all event handler methods of the base class are also added
    private IEnumerable<Type> SubscribeProjectionEvents(Type projectionType, object projectionInstance)
    {
        var buildMethod = typeof(SubscriptionManager).GetMethod(nameof(BuildEventHandler), InstanceNonPublic)!;
        foreach (var methodInfo in GetEventMethodsOfProjection(projectionType).ToArray())
        {
            var eventType = methodInfo.EventType;
            var methodDelegate = Delegate.CreateDelegate(typeof(Action<>).MakeGenericType(eventType), projectionInstance, methodInfo.Method);
            var handler = (Action<object?>)buildMethod.MakeGenericMethod(eventType).Invoke(this, [methodDelegate])!;
            _Bus.Subscribe(eventType, handler);
            yield return eventType;
        }
    }

    /// <summary>
    /// Used when a process manager has no static route method for an event type. Such events must
    /// implement IAggregateEvent, or binding the delegate below throws ArgumentException.
    /// </summary>
    private static Guid DefaultRouteMethod(IAggregateEvent @event) => @event.ID;

    // finds all methods (public & private) of the process manager class and adds them as event handler (class must inherit from ProcessManager and implement 1 IEvent parameter)
    // note that within inherited classes, all event handler methods of the base class are also added
    private void SubscribeProcessManagerEvents(Type processManagerType)
    {
        var buildMethod = typeof(SubscriptionManager).GetMethod(nameof(BuildRoutedEventHandler), InstanceNonPublic)!;
        var methodInfos = GetEventMethodsOfProcessManager(processManagerType).ToArray();
        var routeMethodInfos = GetRouteMethodsOfProcessManager(processManagerType).ToArray();
        foreach (var (method, eventType) in methodInfos)
        {
            // get the route method corresponding to the event type or use DefaultRouteMethod if none given
            var routeMethod = routeMethodInfos.Where(rm => rm.EventType == eventType).Select(rm => rm.Method).FirstOrDefault()
                              ?? typeof(SubscriptionManager).GetMethod(nameof(DefaultRouteMethod), StaticFlags)!;
            var routeDelegate = Delegate.CreateDelegate(typeof(Func<,>).MakeGenericType(eventType, typeof(Guid)), routeMethod);
            var eventDelegate = Delegate.CreateDelegate(typeof(Func<,,>).MakeGenericType(processManagerType, eventType, method.ReturnType), null, method);
            var handler = (Action<object?>)buildMethod.MakeGenericMethod(processManagerType, eventType).Invoke(this, [routeDelegate, eventDelegate])!;
            _Bus.Subscribe(eventType, handler);
        }
    }

    // finds all methods (public & private) of the event class and adds them as event handler (class must inherit from Listener and implement 1 IEvent parameter)
    // note that within inherited classes, all event handler methods of the base class are also added
    private void SubscribeListenerEvents(Type listenerType)
    {
        var buildMethod = typeof(SubscriptionManager).GetMethod(nameof(BuildEventHandler), InstanceNonPublic)!;
        foreach (var (method, eventType) in GetEventMethodsOfListener(listenerType).ToArray())
        {
            // Listeners have no instance; only static methods are subscribed.
            var methodDelegate = Delegate.CreateDelegate(typeof(Action<>).MakeGenericType(eventType), method);
            var handler = (Action<object?>)buildMethod.MakeGenericMethod(eventType).Invoke(this, [methodDelegate])!;
            _Bus.Subscribe(eventType, handler);
        }
    }

    private void InitWorkers(Type workerType)
    {
        if (!TryCreateInstanceWithProjectionParameters(workerType, out var instance)) throw new Exception($"missing projections to create {workerType} instance");
        if (instance is not Worker worker) return;
        worker.Bus = _Bus;
        var timerContext = worker.GetTimerContext();
        // Without a timer context the worker is created but no timer runs it.
        if (timerContext != null) _Repository.AddWorkerTimer(new Timer(worker.DoWorkSafely, timerContext.State, timerContext.Delay, timerContext.Interval));
    }

    private static IEnumerable<MethodInfo> GetAllMethods(Type? type, BindingFlags flags)
    {
        if (type == null) return [];
        var comparer = new MethodInfoEqualityComparer();
        // GetMethods does not return private members of base classes, hence the walk up BaseType.
        // Distinct keeps the first occurrence, so a derived override wins over the base method.
        return type.GetMethods(flags).Concat(GetAllMethods(type.BaseType, flags)).Distinct(comparer);
    }

    private static IEnumerable<(MethodInfo Method, Type EventType)> GetMethodsWithoutResults<TIn>(Type type, BindingFlags flags)
    {
        foreach (var method in GetAllMethods(type, flags))
        {
            var parameterCount = method.GetParameters().Length;
            if (parameterCount != 1) continue;
            var parameterType = method.GetParameters()[0].ParameterType;
            // Methods with more or fewer than one parameter are ignored; the parameter must
            // implement TIn and the return type must be void.
            if (typeof(TIn).IsAssignableFrom(parameterType) && method.ReturnType == typeof(void)) yield return (method, parameterType);
        }
    }

    private static IEnumerable<(MethodInfo Method, Type EventType)> GetEventMethodsOfProjection(Type projectionType) => GetMethodsWithoutResults<ALBELOR.MQ.IEvent>(projectionType, InstanceFlags);

    private static IEnumerable<(MethodInfo Method, Type EventType)> GetEventMethodsOfListener(Type listenerType) => GetMethodsWithoutResults<ALBELOR.MQ.IEvent>(listenerType, StaticFlags);

    private static IEnumerable<(MethodInfo Method, Type EventType)> GetMethodsWithResults<TIn, TOut>(Type type, BindingFlags flags)
    {
        foreach (var method in GetAllMethods(type, flags))
        {
            var parameterCount = method.GetParameters().Length;
            if (parameterCount != 1) continue;
            var parameterType = method.GetParameters()[0].ParameterType;
            // The return type only has to be assignable to TOut, so a List of events matches
            // IEnumerable.
            if (typeof(TIn).IsAssignableFrom(parameterType) && typeof(TOut).IsAssignableFrom(method.ReturnType)) yield return (method, parameterType);
        }
    }

    private static IEnumerable<(MethodInfo Method, Type EventType)> GetCommandMethodsOfAggregate(Type aggregateType) =>
        GetMethodsWithResults<ALBELOR.MQ.ICommand, IEnumerable<IInfrastructureEvent>>(aggregateType, InstanceFlags);

    private static IEnumerable<(MethodInfo Method, Type EventType)> GetRouteMethodsOfProcessManager(Type processManagerType) =>
        GetMethodsWithResults<ALBELOR.MQ.IEvent, Guid>(processManagerType, StaticFlags);

    private static IEnumerable<(MethodInfo Method, Type EventType)> GetEventMethodsOfProcessManager(Type processManagerType) =>
        GetMethodsWithResults<ALBELOR.MQ.IEvent, IEnumerable<IAggregateCommand>>(processManagerType, InstanceFlags);

    private Action<object?> BuildStaticEventHandler<TProcessManager, TEvent>(TProcessManager pm, Func<TProcessManager, TEvent, IEnumerable<IAggregateCommand>> onEvent)
        => BuildPMEventHandler<TProcessManager, TEvent>(@event => pm, null, onEvent);

    private Action<object?> BuildRoutedEventHandler<TProcessManager, TEvent>(Func<TEvent, Guid> route, Func<TProcessManager, TEvent, IEnumerable<IAggregateCommand>> onEvent)
        where TProcessManager : class, IState, new() =>
        BuildPMEventHandler<TProcessManager, TEvent>(@event =>
            {
                var stateId = route(@event);
                // An empty Guid from the route skips the event: no state is loaded and no commands
                // are sent.
                if (stateId == default) return default;
                var pm = _Repository.GetState<TProcessManager>(stateId);
                if (pm == null)
                {
                    // An unknown ID starts a fresh state with that ID.
                    pm = new TProcessManager { ID = stateId };
                }
                return pm;
            },
            pm => _Repository.SetState(pm), onEvent);

    private Action<object?> BuildPMEventHandler<TProcessManager, TEvent>(Func<TEvent, TProcessManager?> getPM, Action<TProcessManager>? handlePMState, Func<TProcessManager, TEvent, IEnumerable<IAggregateCommand>> onEvent)
    {
        return (@event) =>
        {
            var pm = getPM((TEvent)@event!);
            if (pm is null) return;
            // ToArray runs the handler fully before state is saved and commands are sent. A lazily
            // yielding handler would otherwise run inside the send loop, after SetState. The casts
            // require an IInfrastructureEvent and AggregateMessage commands.
            var commands = onEvent(pm, (TEvent)@event!).Select(c => WithEventIDs(c, (IInfrastructureEvent)@event!)).ToArray();
            // State is stored before any command is sent.
            handlePMState?.Invoke(pm);
            foreach (var cmd in commands) _Bus.Send(cmd);
        };
    }

    private Action<object?> BuildEventHandler<TEvent>(Action<TEvent> onEvent)
        => (@event) => onEvent((TEvent)@event!);

    private Action<object?> BuildCommandHandler<TAggregate, TCommand>(Func<TAggregate, TCommand, IEnumerable<IInfrastructureEvent>> onCommand)
        where TAggregate : class, new() =>
        (cmd) =>
        {
            // The command must implement IAggregateCommand of this aggregate type, or this cast
            // throws.
            var id = ((IAggregateCommand<TAggregate>)cmd!).ID;
            var ar = _Repository.Get<TAggregate>(id.ID);
            // ToArray makes the handler run once; the events are enumerated several times below.
            var events = onCommand(ar, (TCommand)cmd!).Select(e => WithCommandIDs(e, (IAggregateCommand)cmd!)).ToArray();
            var aggregateEvents = events.OfType<IAggregateEvent>();
            foreach (var e in aggregateEvents)
            {
                // Aggregate events are written before any event is published.
                _Repository.Write(e);
            }
            foreach (var e in events)
            {
                _Bus.Publish(e);
            }
            // The aggregate must derive from AggregateRoot of itself; otherwise root is null and
            // the next line throws.
            var root = (ar as AggregateRoot<TAggregate>)!;
            var arID = root.ID.ID;
            // Example: at version 3, a handler returns two events for this aggregate and one for
            // another. The version becomes 5, and the other aggregate is invalidated once.
            foreach (var @event in aggregateEvents.Where(e => e.ID == arID))
            {
                root.Apply(@event);
                root.Version++;
            }
            _Repository.Put(ar);
            // Events for other aggregates are not applied here; each of their IDs is invalidated
            // once.
            foreach (var otherAR in aggregateEvents.Where(e => e.ID != arID).Select(e => e.ID).Distinct()) _Repository.Invalidate(otherAR);
        };

    private static IInfrastructureEvent WithCommandIDs(IInfrastructureEvent @event, IAggregateCommand cmd) => (IInfrastructureEvent)WithIDs((AggregateMessage)@event, cmd);

    private static IAggregateCommand WithEventIDs(IAggregateCommand cmd, IInfrastructureEvent @event) => (IAggregateCommand)WithIDs((AggregateMessage)cmd, @event);

    /// <summary>
    /// Example: a command with MessageID M and CorrelationID C yields events with fresh MessageIDs,
    /// CorrelationID C and CausationID M.
    /// </summary>
    private static AggregateMessage WithIDs(AggregateMessage msg, IAggregateMessage ids) => msg with
    {
        MessageID = Guid.NewGuid(),
        CorrelationID = ids.CorrelationID,
        CausationID = ids.MessageID,
        IssuedBy = ids.IssuedBy
    };

    // compares methods by name, return type and parameters so that overridden base methods are not added twice
    private class MethodInfoEqualityComparer : IEqualityComparer<MethodInfo>
    {
        public bool Equals(MethodInfo? x, MethodInfo? y)
        {
            if (x == null && y == null) return true;
            if (x == null || y == null) return false;
            // The declaring type is not compared. Parameter names are, so an override that renames
            // a parameter counts as a different method and both are kept.
            if (x.Name != y.Name) return false;
            if (x.ReturnType != y.ReturnType) return false;
            return x.GetParameters().Select(p => (p.Name, p.ParameterType))
                .SequenceEqual(y.GetParameters().Select(p => (p.Name, p.ParameterType)));
        }

        /// <summary>
        /// A constant hash puts every method into one bucket, so Distinct compares each pair
        /// through Equals.
        /// </summary>
        public int GetHashCode([DisallowNull] MethodInfo obj) => 0;
    }
}
