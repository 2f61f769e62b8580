/*
 * Defines the sample domain the tests run against. A Counter aggregate checks each Increment
 * command and answers it with an Incremented event. Projections fold those events or depend on one
 * another through their constructors. Process managers are routed by aggregate id, by correlation
 * id through a static route, or by a projection's data; there is also a listener and a timer
 * worker. Store upgraders rewrite stored Incremented records version by version. The private
 * Handle, On and Route methods are not called in this file, and several types keep static state
 * that the tests read afterwards.
 */
using ALBELOR.ES.Converters;
using ALBELOR.MQ;
using ALBELOR.Sys;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// static state (projection instances, the language, listeners) is shared, so the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALBELOR.ES.Tests;

public class Counter : AggregateRoot<Counter>
{
    /// <summary>
    /// Running sum of applied amounts. It changes only in Apply, so a rebuilt Counter gets its
    /// total from its event history.
    /// </summary>
    public int Total;

    /// <summary>
    /// Validates before deciding: an amount of 0 or less throws a BCException labelled "amount" and
    /// returns no event, so nothing is stored.
    /// </summary>
    private IEnumerable<IInfrastructureEvent> Handle(Increment command)
    {
        command.Amount.AssertValidQuantity(command.ID, "amount");
        // The event carries the command's aggregate id and amount; the store and the projections
        // only ever see this event.
        return [new Incremented(command.ID, command.Amount)];
    }

    /// <summary>
    /// Every event other than Incremented is ignored. Setting ID here lets a Counter rebuilt from
    /// its events learn its id from them.
    /// </summary>
    public override void Apply(IEvent @event)
    {
        if (@event is Incremented incremented)
        {
            ID = incremented.ID;
            Total += incremented.Amount;
        }
    }
}

public record Increment(AggregateID<Counter> ID, int Amount) : AggregateCommand<Counter>(ID);

public record Incremented(AggregateID<Counter> ID, int Amount) : AggregateEvent<Counter>(ID);

/// <summary>
/// Carries the value types the file store must convert: a multi-language text, DateOnly and
/// TimeOnly, and their nullable forms.
/// </summary>
public record Described(AggregateID<Counter> ID, LocalizableString Name, DateOnly Day, TimeOnly Time, DateOnly? OptionalDay, TimeOnly? OptionalTime)
    : AggregateEvent<Counter>(ID)
{
    /// <summary>
    /// An array of texts uses the same converter as a single text; a store test writes two aliases
    /// and reads them back.
    /// </summary>
    [JsonConverter(typeof(LocalizableStringConverter))]
    public LocalizableString[]? Aliases { get; init; }
}

/// <summary>
/// Overview depends on this interface rather than on Totals, so an interface-typed constructor
/// argument has to resolve to the Totals projection.
/// </summary>
public interface ITotals
{
    Dictionary<Guid, int> Of { get; }
}

public class Totals : Projection<Totals>, ITotals
{
    public Dictionary<Guid, int> Of { get; } = [];
    public List<Incremented> Seen { get; } = [];
    public bool Initialized { get; private set; }

    private void On(Incremented @event)
    {
        Seen.Add(@event);
        // Adds to the per-aggregate sum, starting from 0 for an id not seen before: amounts 1 then
        // 2 give 3.
        Of[@event.ID.ID] = Of.GetValueOrDefault(@event.ID.ID) + @event.Amount;
    }

    /// <summary>
    /// Lets a test check that the initialization step ran once Run has finished.
    /// </summary>
    protected override void OnInit() => Initialized = true;
}

public class Report(Totals totals) : Projection<Report>
{
    public Totals Totals { get; } = totals;
}

public class Overview(ITotals totals) : Projection<Overview>
{
    public ITotals Totals { get; } = totals;
}

/// <summary>
/// Chicken and Egg each need the other in their constructors, so neither can be built first; the
/// manager is expected to report this as circular.
/// </summary>
public class Chicken(Egg egg) : Projection<Chicken>
{
    public Egg Egg { get; } = egg;
}

public class Egg(Chicken chicken) : Projection<Egg>
{
    public Chicken Chicken { get; } = chicken;
}

/// <summary>
/// Two public constructors make the dependencies ambiguous, and the manager is expected to refuse
/// this with a "multiple constructors" error.
/// </summary>
public class TwoWays : Projection<TwoWays>
{
    public TwoWays() { }
    public TwoWays(Totals totals) { }
}

/// <summary> Routed by the aggregate id: answers an increment of 1 with a bonus of 100. </summary>
public class Bonus : ProcessManager
{
    public int Seen { get; set; }

    private IEnumerable<IAggregateCommand> On(Incremented @event)
    {
        Seen++;
        // Only an amount of exactly 1 earns a bonus. The bonus of 100 does not earn another, so
        // the chain stops after one step.
        return @event.Amount == 1 ? [new Increment(@event.ID, 100)] : [];
    }
}

/// <summary> Routed by the correlation id through a static route method. </summary>
public class Tally : ProcessManager
{
    public int Seen { get; set; }

    /// <summary>
    /// Keys the state by correlation id instead of aggregate id, so each correlation keeps its own
    /// Tally.
    /// </summary>
    private static Guid Route(Incremented @event) => @event.CorrelationID;

    private IEnumerable<IAggregateCommand> On(Incremented @event)
    {
        Seen++;
        return [];
    }
}

/// <summary> Tops a counter up by 10 while its projected total is below 10. </summary>
public class TopUp(Totals totals) : ProjectionBasedProcessManager
{
    /// <summary>
    /// Reads the total after Totals has counted this event. An amount of 2 is below 10 and gets a
    /// top-up of 10; the resulting 12 gets none.
    /// </summary>
    private IEnumerable<IAggregateCommand> On(Incremented @event) => totals.Of[@event.ID.ID] < 10 ? [new Increment(@event.ID, 10)] : [];
}

public class Audit : Listener
{
    /// <summary>
    /// Static so the test can read it; the test clears it before each run.
    /// </summary>
    public static readonly List<Incremented> Heard = [];

    private static void On(Incremented @event) => Heard.Add(@event);
}

public class Ticker : Worker
{
    public static AggregateID<Counter> Target;
    public static object? State;
    public static readonly ManualResetEventSlim Done = new();

    /// <summary>
    /// Two intervals, 10 ms and zero, plus the state object "tick", which the test expects DoWork
    /// to receive.
    /// </summary>
    public override TimerContext GetTimerContext() => new(TimeSpan.FromMilliseconds(10), TimeSpan.Zero, "tick");

    protected override void DoWork(object? state)
    {
        State = state;
        SendCommand(new Increment(Target, 3));
        // Set only after SendCommand returns, so the waiting test can look for the stored event.
        Done.Set();
    }
}

/// <summary>
/// Its properties have projection types, for InjectProjections to fill.
/// </summary>
public class Holder
{
    public Totals? Totals { get; set; }
    public Report? Report { get; set; }
}

/// <summary> Multiplies each increment by 10. </summary>
public class TimesTen : JSONFileStore.StoreUpgrader
{
    public override int UpgradableVersion => 1;
    /// <summary>
    /// Only records whose $type is Incremented are chosen for this upgrade.
    /// </summary>
    public override bool NeedsUpgrade(JObject jObject) => jObject["$type"]?.ToString() == nameof(Incremented);

    public override IEnumerable<JObject> Upgrade(JObject jObject)
    {
        // Rewrites Amount in place and yields the same object, so one record stays one record: 4
        // becomes 40.
        jObject["Amount"] = jObject["Amount"]!.Value<int>() * 10;
        yield return jObject;
    }
}

/// <summary> Adds one to each increment, after <see cref="TimesTen"/>. </summary>
public class PlusOne : TimesTen
{
    /// <summary>
    /// Version 2 runs after TimesTen's version 1, so 4 becomes 40 and then 41; NeedsUpgrade is
    /// inherited.
    /// </summary>
    public override int UpgradableVersion => 2;

    public override IEnumerable<JObject> Upgrade(JObject jObject)
    {
        jObject["Amount"] = jObject["Amount"]!.Value<int>() + 1;
        yield return jObject;
    }
}

/// <summary>
/// Claims version 3. Paired with TimesTen alone, that leaves version 2 out, and the store rejects
/// the set.
/// </summary>
public class MisnumberedUpgrader : PlusOne
{
    public override int UpgradableVersion => 3;
}
