/*
 * Checks the library's small helpers one at a time. Each validation extension throws a
 * BCException<Counter> whose message states the broken rule and, when given, a field label. A
 * SubscriptionList takes its subscriptions off the bus on Dispose. The dictionary extensions fill
 * buckets and create missing values. Ids and messages compare by value. KnownTypesBinder maps
 * types to short names and back, and refuses two types that share a name. The tests share one
 * static Counter id.
 */
using ALBELOR.MQ;
using ALBELOR.Sys;

namespace ALBELOR.ES.Tests;

public class HelperTests
{
    /// <summary>
    /// Created once for the class. The validation cases pass it as the aggregate the exception
    /// belongs to, and the message tests compare against it.
    /// </summary>
    private static readonly AggregateID<Counter> Id = AggregateID<Counter>.Create();

    /// <summary>
    /// Runs a call that must fail and returns only the exception's message, so each case compares
    /// just the text. Assert.Throws requires exactly BCException&lt;Counter&gt;, not a derived
    /// type.
    /// </summary>
    private static string Rejection(Action assertion) => Assert.Throws<BCException<Counter>>(assertion).Message;

    [Fact]
    public void EachValidationFamilyRejectsItsFailingSide()
    {
        // A text with one translation that holds only a space. It reaches the "no text" rule,
        // which is separate from a text that has no translations at all.
        var blank = new LocalizableString().SetValue(Languages.English, " ");
        (Action Assertion, string Message)[] cases =
        [
            (() => ValidationHelper.AssertNotNull(null!, Id, "x"), "Object is null (x)"),
            (() => Id.AssertValidInfo(null!, "info"), "Object is null (info)"),
            (() => " ".AssertNotNullOrEmpty(Id, "name"), "Missing text (name)"),
            (() => ((LocalizableString)null!).AssertNotNullOrEmpty(Id), "Missing text"),
            (() => new LocalizableString().AssertNotNullOrEmpty(Id), "Missing translations"),
            (() => blank.AssertNotNullOrEmpty(Id), "Translation has no text"),
            (() => default(DayOfWeek).AssertNotDefault(Id), "Missing selection"),
            (() => default(DateTimeOffset).AssertNotDefault(Id), "Missing date"),
            (() => default(DateOnly).AssertNotDefault(Id, "day"), "Missing date (day)"),
            (() => TimeSpan.FromHours(-1).AssertValidTimeOfDay(Id), "Time of day must not ne negative"),
            (() => TimeSpan.FromHours(24).AssertValidTimeOfDay(Id), "Time of day must not be greater than 24 hours"),
            (() => TimeSpan.Zero.AssertValidDuration(TimeSpan.FromHours(1), Id), "Missing duration"),
            (() => TimeSpan.FromHours(2).AssertValidDuration(TimeSpan.FromHours(23), Id), "Time of day must not be greater than 24 hours"),
            (() => (-1m).AssertValidPrice(Id), "Price must not be negative"),
            (() => 0m.AssertValidQuantity(Id), "Quantity must not be negative or zero"),
            (() => (-1).AssertValidQuantity(Id), "Quantity must not be negative or zero"),
            (() => (-1m).AssertPositive(Id), "Number has to be positive"),
            (() => (-1).AssertPositive(Id), "Number has to be positive"),
            (() => ((int[])null!).AssertNotNullOrEmpty(Id, "items"), "Object is null (items)"),
            (() => Array.Empty<int>().AssertNotNullOrEmpty(Id), "Missing elements"),
            (() => new[] { 1 }.AssertNotNullAndCountOfItems(Id, minItemCount: 2), "Not enough elements"),
            (() => new[] { 1, 2 }.AssertNotNullAndCountOfItems(Id, maxItemCount: 1), "Too many elements"),
            (() => default(AggregateID<Counter>).AssertNotDefault(), "No CounterID specified"),
            (() => default(AggregateID<string>).AssertNotDefault(Id), "No CounterID specified"),
            (() => false.AssertExists(Id), "Counter does not exist"),
            (() => Id.AssertNotDefaultDoesntExistAndNotClosed(true, false), "Counter already exists"),
            (() => Id.AssertNotDefaultExistsAndNotClosed(true, true), "Counter already closed"),
            (() => false.AssertEnabled(Id), "Counter is not enabled"),
            (() => true.AssertNotEnabled(Id), "Counter already enabled"),
        ];
        // Each pair holds a failing call and its exact message. An optional label argument such as
        // "x" or "name" appears in parentheses after the rule, as in "Object is null (x)".
        foreach (var (assertion, message) in cases)
        {
            Assert.Equal(message, Rejection(assertion));
        }

        // A bilingual label. The message uses whichever language Local.CurrentLanguage selects,
        // falling back to DefaultLanguage and then English while the current one is Undefined.
        var field = InternationalString.T("field", "Feld");
        Assert.Equal("Object is null (field)", Rejection(() => ValidationHelper.AssertNotNull(null!, Id, field)));
        // Switching the static language changes both the rule text and the label, as the German
        // message below expects.
        Local.CurrentLanguage = Languages.German;
        try
        {
            Assert.Equal("Objekt ist null (Feld)", Rejection(() => ValidationHelper.AssertNotNull(null!, Id, field)));
        }
        finally
        {
            // Reset in finally because Local.CurrentLanguage is static and shared with every other
            // test.
            Local.CurrentLanguage = Languages.Undefined;
        }
    }

    [Fact]
    public void SubscriptionListDisposeUnsubscribesEverySubscription()
    {
        var bus = new MessageBus();
        var heard = 0;
        // Holds both forms of subscription, the generic one and the one made by Type, so Dispose
        // must remove both.
        var list = new SubscriptionList();
        list.Add(bus.Subscribe<Incremented>(_ => heard++));
        list.Add(bus.Subscribe(typeof(Incremented), _ => heard++));

        list.Dispose();
        // Published after Dispose. If either subscription were still on the bus, heard would be 1
        // or 2 instead of 0.
        bus.Publish(new Incremented(Id, 1));

        Assert.Equal(0, heard);
    }

    [Fact]
    public void DictionaryExtensionsFillBucketsAndCreateMissingValues()
    {
        var sets = new Dictionary<string, HashSet<int>>();
        var lists = new Dictionary<string, List<int>>();
        // Adding 1 twice shows how the two Add extensions differ: the HashSet bucket keeps one
        // copy and the List bucket keeps both.
        foreach (var value in new[] { 1, 1, 2 })
        {
            // The test expects Add to create the bucket for "a" on first use, since the dictionary
            // starts empty.
            sets.Add("a", value);
            lists.Add("a", value);
        }

        Assert.Equal([1, 2], sets["a"]);
        Assert.Equal([1, 1, 2], lists["a"]);
        // An existing key returns its stored 1 rather than the factory's 5.
        Assert.Equal(1, new Dictionary<string, int> { ["a"] = 1 }.GetOrCreate("a", _ => 5));
        var created = new Dictionary<string, int>();
        // A missing key takes the factory's result, here "b".Length = 1, and the next line shows
        // that value was stored.
        Assert.Equal(1, created.GetOrCreate("b", key => key.Length));
        Assert.Equal(1, created["b"]);
    }

    [Fact]
    public void MessagesCompareByValueAndPrintTheirAggregate()
    {
        // Ids compare by their Guid, so a new AggregateID built from the same ID equals the
        // original under ==.
        Assert.True(Id == new AggregateID<Counter>(Id.ID));
        Assert.NotEqual(AggregateID<Counter>.Create(), Id);
        // The printed form is the aggregate type name, then '#', then the Guid.
        Assert.Equal($"Counter#{Id.ID}", Id.ToString());

        var command = new Increment(Id, 1);
        // A copy made with 'with' keeps the MessageID and so is equal. Giving it a new MessageID
        // makes it unequal, so MessageID takes part in equality.
        Assert.Equal(command, command with { });
        Assert.NotEqual(command, command with { MessageID = Guid.NewGuid() });
        Assert.NotEqual<AggregateMessage>(new Incremented(Id, 1), new Incremented(Id, 1) with { Amount = 2 });
        // The record's printout shows the id in its Counter#guid form.
        Assert.Contains($"ID = Counter#{Id.ID}", command.ToString());
    }

    [Fact]
    public void KnownTypesBinderAliasesTypesAndRefusesTwoTypesWithOneName()
    {
        // The binder only names the types it is given; its constructor checks them for clashing
        // short names.
        var binder = new KnownTypesBinder([typeof(Dictionary<string, List<int>>), typeof(int?)]);

        binder.BindToName(typeof(Dictionary<string, List<int>>), out var assembly, out var name);
        // Short names have no assembly (null) and no namespaces, and generic arguments go in angle
        // brackets, separated by commas with no spaces.
        Assert.Equal((null, "Dictionary<String,List<Int32>>"), (assembly, name));
        // The test expects BindToType to resolve the spelling "Nullable'Int32" back to int?.
        Assert.Equal(typeof(int?), binder.BindToType(null, "Nullable'Int32"));
        // Two Timer classes from different namespaces share the short name Timer, so the
        // constructor throws an Exception mentioning conflicting types.
        Assert.Contains("conflicting types", Assert.Throws<Exception>(() => new KnownTypesBinder([typeof(System.Threading.Timer), typeof(System.Timers.Timer)])).Message);
    }
}
