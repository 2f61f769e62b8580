/*
 * Opens a file-backed event store, builds a repository, message bus and subscription manager over
 * it, then sends account commands through the bus and prints each account's balance and the
 * account's version. Account checks each command and returns events, Balances folds those events
 * into an owner and balance per account, and Welcome answers an opening with a further deposit
 * command. All wiring, including subscriptions.Run(store), happens before the first Send.
 */
using ALBELOR.ES;
using ALBELOR.MQ;

// a compressed store under the program's db folder (bank.dbz), hydrated into the projection at start
var (storePath, knownTypes) = StoreHelper.InitStore("bank");
using var store = new JSONFileStore(storePath, knownTypes);
var repository = new Repository(store);
var bus = new MessageBus();
var subscriptions = new SubscriptionManager(repository, bus);
subscriptions.Run(store);

var account = AggregateID<Account>.Create();
bus.Send(new OpenAccount(account, "Alice"));
bus.Send(new Deposit(account, 100));
bus.Send(new BatchCommand(true, new Deposit(account, 50), new Deposit(account, -5), new Deposit(account, 25)));
try
{
    // A BCException<Account> thrown for this zero deposit is caught and printed, so the balance
    // report still runs.
    bus.Send(new Deposit(account, 0));
}
catch (BCException<Account> ex)
{
    Console.WriteLine($"rejected: {ex.Message}");
}

foreach (var (id, (owner, balance)) in subscriptions.Get<Balances>().Accounts)
{
    // The 0.## format prints at most two decimals, so 175 prints as "175" and 175.5 as "175.5".
    Console.WriteLine($"balance of {owner} ({id}): {balance:0.##}");
}
Console.WriteLine($"version of {account}: {repository.Get<Account>(account.ID).Version}");

/// <summary> A bank account. </summary>
public class Account : AggregateRoot<Account>
{
    /// <summary>
    /// Stays false until an AccountOpened event is applied, so Deposit fails its existence check
    /// and OpenAccount is checked against it.
    /// </summary>
    private bool Exists;

    private IEnumerable<IInfrastructureEvent> Handle(OpenAccount command)
    {
        command.ID.AssertNotDefaultDoesntExistAndNotClosed(Exists, false);
        command.Owner.AssertNotNullOrEmpty(command.ID, "owner");
        return [new AccountOpened(command.ID, command.Owner)];
    }

    private IEnumerable<IInfrastructureEvent> Handle(Deposit command)
    {
        Exists.AssertExists(command.ID);
        command.Amount.AssertValidQuantity(command.ID, "amount");
        return [new Deposited(command.ID, command.Amount)];
    }

    /// <summary>
    /// Only AccountOpened changes aggregate state, because balances are kept in the Balances
    /// projection.
    /// </summary>
    public override void Apply(IEvent @event)
    {
        if (@event is AccountOpened opened)
        {
            ID = opened.ID;
            Exists = true;
        }
    }
}

public record OpenAccount(AggregateID<Account> ID, string Owner) : AggregateCommand<Account>(ID);

public record Deposit(AggregateID<Account> ID, decimal Amount) : AggregateCommand<Account>(ID);

public record AccountOpened(AggregateID<Account> ID, string Owner) : AggregateEvent<Account>(ID);

public record Deposited(AggregateID<Account> ID, decimal Amount) : AggregateEvent<Account>(ID);

/// <summary> Owner and balance of each account. </summary>
public class Balances : Projection<Balances>
{
    public Dictionary<Guid, (string Owner, decimal Balance)> Accounts { get; } = [];

    /// <summary>
    /// Opening sets the balance to 0, replacing any earlier entry for the same ID.
    /// </summary>
    private void On(AccountOpened @event) => Accounts[@event.ID.ID] = (@event.Owner, 0);

    /// <summary>
    /// The with expression copies the tuple with a new balance, so (Alice, 100) plus 50 becomes
    /// (Alice, 150); an ID never opened throws KeyNotFoundException.
    /// </summary>
    private void On(Deposited @event) => Accounts[@event.ID.ID] = Accounts[@event.ID.ID] with { Balance = Accounts[@event.ID.ID].Balance + @event.Amount };
}

/// <summary> Answers each opened account with a welcome deposit. </summary>
public class Welcome : ProcessManager
{
    /// <summary>
    /// The welcome deposit of 10 targets the ID of the account just opened.
    /// </summary>
    private IEnumerable<IAggregateCommand> On(AccountOpened @event) => [new Deposit(@event.ID, 10)];
}
