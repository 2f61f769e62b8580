/*
 * Drives SubscriptionManager over an in-memory store and the in-process bus. Commands run
 * aggregates, and their events are stored and published to projections, process managers,
 * listeners and workers. Setup errors in projections are reported. Each test gets a new store, bus
 * and aggregate id, but projection Instance properties and some of the model's fields are static.
 */
using ALBELOR.MQ;

namespace ALBELOR.ES.Tests;

public class SubscriptionManagerTests
{
    private readonly DummyStore Store = new();
    private readonly MessageBus Bus = new();
    private readonly AggregateID<Counter> Id = AggregateID<Counter>.Create();

    private SubscriptionManager Start(params Type[] types)
    {
        // The repository and the manager use the same DummyStore, so the tests can read the stored
        // events directly.
        var manager = new SubscriptionManager(new Repository(Store), Bus);
        manager.Run(Store, types);
        return manager;
    }

    private Incremented[] Stored() => [.. Store.GetEvents(Id.ID).Cast<Incremented>()];

    [Fact]
    public void CommandRunsItsAggregateAndPublishesEventsWithTheCommandsIds()
    {
        Start(typeof(Counter), typeof(Totals));
        // IssuedBy is set so the test can see it copied onto the event.
        var command = new Increment(Id, 5) { IssuedBy = Guid.NewGuid() };

        Bus.Send(command);

        var published = Assert.Single(Totals.Instance.Seen);
        Assert.Same(published, Assert.Single(Stored()));
        // The event takes the command's correlation and issuer, and its causation is the command's
        // MessageID.
        Assert.Equal((5, command.CorrelationID, command.IssuedBy, command.MessageID),
            (published.Amount, published.CorrelationID, published.IssuedBy, published.CausationID));
        // The event still gets a MessageID of its own.
        Assert.NotEqual(command.MessageID, published.MessageID);
    }

    [Fact]
    public void FailedBusinessRuleReachesTheSenderAndStoresNothing()
    {
        Start(typeof(Counter));

        // The bus rethrows the handler's BCException to Send's caller; the message ends with the
        // label given in Counter's Handle.
        var ex = Assert.Throws<BCException<Counter>>(() => Bus.Send(new Increment(Id, 0)));

        Assert.Equal("Quantity must not be negative or zero (amount)", ex.Message);
        Assert.Equal(Id, ex.AggregateID);
        Assert.Empty(Store.GetAllEvents());
    }

    [Fact]
    public void BatchStopsAtAFailureUnlessItContinuesOnException()
    {
        Start(typeof(Counter), typeof(Totals));
        ICommand[] commands = [new Increment(Id, 1), new Increment(Id, 0), new Increment(Id, 2)];

        // Amount 0 fails, so the batch stops there: only the first command is stored and counted,
        // and the third never runs.
        Assert.Throws<BCException<Counter>>(() => Bus.Send(new BatchCommand(commands)));
        Assert.Equal([1], Stored().Select(e => e.Amount));
        Assert.Equal(1, Totals.Instance.Of[Id.ID]);

        // With continue-on-exception set, the failure is skipped and Send does not throw. The
        // first command runs again, so the stored amounts are 1, 1, 2.
        Bus.Send(new BatchCommand(true, commands));
        Assert.Equal([1, 1, 2], Stored().Select(e => e.Amount));
    }

    [Fact]
    public void ProjectionsAreCreatedHydratedInitializedAndHandedOut()
    {
        // Written before Run, so Totals must be filled from the stored events.
        Store.WriteEvent(new Incremented(Id, 4));

        // Report is listed before Totals, so dependencies are built first whatever the listing
        // order.
        var manager = Start(typeof(Report), typeof(Overview), typeof(Totals));

        Assert.Same(Totals.Instance, manager.Get<Totals>());
        Assert.Same(Totals.Instance, Report.Instance.Totals);
        Assert.Same(Totals.Instance, Overview.Instance.Totals);
        Assert.Equal(4, Totals.Instance.Of[Id.ID]);
        Assert.True(Totals.Instance.Initialized);
        var holder = new Holder();
        // Fills the Holder's projection-typed properties with the same instances.
        manager.InjectProjections(holder);
        Assert.Same(Report.Instance, holder.Report);
        Assert.Same(Totals.Instance, holder.Totals);
    }

    [Fact]
    public void RoutedProcessManagersKeepStateByRouteAndSendCommandsInTheEventsCorrelation()
    {
        Start(typeof(Counter), typeof(Bonus), typeof(Tally));
        var command = new Increment(Id, 1);

        Bus.Send(command);
        // An empty correlation id, to show that Tally keeps no state under Guid.Empty.
        Bus.Send(new Increment(Id, 2) { CorrelationID = Guid.Empty });

        var bonus = Stored()[1];
        Assert.Equal(100, bonus.Amount);
        Assert.Equal(command.CorrelationID, bonus.CorrelationID);
        // Bonus counted all three events of the aggregate: 1, the bonus 100, and 2.
        Assert.Equal(3, Store.GetState<Bonus>(Id.ID).Seen);
        // Tally saw only the two events in the first command's correlation, since the bonus kept
        // that correlation.
        Assert.Equal(2, Store.GetState<Tally>(command.CorrelationID).Seen);
        Assert.Null(Store.GetState<Tally>(Guid.Empty));
    }

    [Fact]
    public void ProjectionBasedProcessManagersAndListenersReceiveTheirEvents()
    {
        Audit.Heard.Clear();
        Start(typeof(Counter), typeof(Totals), typeof(TopUp), typeof(Audit));

        Bus.Send(new Increment(Id, 2));

        // The first event is 2, below 10, so TopUp sends 10; the total is then 12 and no further
        // command follows.
        Assert.Equal([2, 10], Stored().Select(e => e.Amount));
        // Audit heard every stored event, in the same order.
        Assert.Equal(Stored(), Audit.Heard);
    }

    [Fact]
    public void WorkerTimerRunsDoWorkWithItsStateAndSendsCommands()
    {
        Ticker.Target = Id;
        Ticker.Done.Reset();

        Start(typeof(Counter), typeof(Ticker));

        // Waits up to 10 seconds for the background timer instead of sleeping for a fixed time.
        Assert.True(Ticker.Done.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("tick", Ticker.State);
        Assert.Equal(3, Assert.Single(Stored()).Amount);
    }

    [Fact]
    public void ProjectionSetupErrorsAreReported()
    {
        var manager = new SubscriptionManager(new Repository(Store), Bus);
        // Before Run there are no projections to hand out, so InjectProjections throws and tells
        // the caller to run first.
        Assert.Contains("Run first", Assert.Throws<Exception>(() => manager.InjectProjections(new Holder())).Message);

        manager.Run(Store, [typeof(Totals)]);
        // Report was not among the types run, so Get throws ArgumentException.
        Assert.Throws<ArgumentException>(() => manager.Get<Report>());
        Assert.Contains("circular", Assert.Throws<Exception>(() => Start(typeof(Chicken), typeof(Egg))).Message);
        Assert.Contains("multiple constructors", Assert.Throws<Exception>(() => Start(typeof(TwoWays))).Message);
    }
}
