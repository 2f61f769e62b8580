/*
 * Tests persistence. It covers the Repository rebuilding and caching aggregates, the in-memory
 * DummyStore, and JSONFileStore in plain and compressed form. The file tests cover reopening,
 * hand-edited JSON, version upgrades, finding the store path, clean-up and compression. xUnit
 * creates a new instance for each test and calls Dispose afterwards, so each test works in its own
 * temporary folder, which is deleted when it ends.
 */
using ALBELOR.MQ;
using ALBELOR.Sys;

namespace ALBELOR.ES.Tests;

public class StoreTests : IDisposable
{
    /// <summary>
    /// A new Guid for each instance keeps runs from sharing files.
    /// </summary>
    private readonly string Folder = Path.Combine(Path.GetTempPath(), "albelor-es-" + Guid.NewGuid());
    private readonly AggregateID<Counter> Id = AggregateID<Counter>.Create();

    public void Dispose()
    {
        if (Directory.Exists(Folder))
        {
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The amounts of one aggregate's events in stored order; the cast throws if any event is not
    /// Incremented.
    /// </summary>
    private static int[] Amounts(IStore store, Guid id) => [.. store.GetEvents(id).Cast<Incremented>().Select(e => e.Amount)];

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RepositoryRebuildsAggregatesWithTheirVersion(bool useCache)
    {
        var store = new DummyStore();
        // Runs both with and without the cache, because the rebuilt aggregate must come out the
        // same either way.
        var repository = new Repository(store, useCache);
        var bus = new MessageBus();
        // Counter handles the commands and Bonus reacts to the events, so two sends give three
        // events: 2, then 1, then the bonus 100.
        new SubscriptionManager(repository, bus).Run(store, [typeof(Counter), typeof(Bonus)]);

        bus.Send(new Increment(Id, 2));
        bus.Send(new Increment(Id, 1));

        var counter = repository.Get<Counter>(Id.ID);
        // Version counts the three applied events, and Total sums them: 2 + 1 + 100 = 103.
        Assert.Equal((3, 103), (counter.Version, counter.Total));
    }

    [Fact]
    public void RepositoryCacheKeepsPutAggregatesUntilWrittenOrInvalidated()
    {
        var store = new DummyStore();
        var repository = new Repository(store, useCache: true);
        // Writes straight to the store without a command, so Get has to rebuild the counter from
        // that event.
        repository.Write(new Incremented(Id, 1));
        var counter = repository.Get<Counter>(Id);
        // After Put, Get returns the very same cached object.
        repository.Put(counter);
        Assert.Same(counter, repository.Get<Counter>(Id.ID));

        // A Write for the same aggregate makes the cached copy stale. The test expects Get to
        // rebuild it, giving 1 + 2 = 3.
        repository.Write(new Incremented(Id, 2));
        counter = repository.Get<Counter>(Id.ID);
        Assert.Equal(3, counter.Total);
        repository.Put(counter);

        // Invalidate drops the cache entry, so the next Get builds a new object even though
        // nothing new was written.
        repository.Invalidate(Id.ID);
        Assert.NotSame(counter, repository.Get<Counter>(Id.ID));
    }

    [Fact]
    public void DummyStoreKeepsEventsInOrderPerAggregateAndStatesByType()
    {
        var other = AggregateID<Counter>.Create();
        var store = new DummyStore();
        // Two aggregates' events are interleaved to check that a per-aggregate read keeps their
        // order and leaves the other aggregate out.
        IEvent[] events = [new Incremented(Id, 1), new Incremented(other, 2), new Incremented(Id, 3)];
        foreach (var e in events)
        {
            store.WriteEvent(e);
        }
        store.WriteState(new Bonus { ID = Id.ID, Seen = 1 });
        // Bonus and Tally states with the same ID are kept apart by their type.
        store.WriteState(new Tally { ID = Id.ID, Seen = 2 });

        Assert.Equal(events, store.GetAllEvents());
        Assert.Equal([1, 3], Amounts(store, Id.ID));
        Assert.Equal((1, 2), (store.GetState<Bonus>(Id.ID).Seen, store.GetState<Tally>(Id.ID).Seen));

        // With storeEvents off, events are dropped but states are still kept.
        var statesOnly = new DummyStore(storeEvents: false);
        statesOnly.WriteEvent(events[0]);
        statesOnly.WriteState(new Bonus { ID = Id.ID, Seen = 1 });
        Assert.Empty(statesOnly.GetAllEvents());
        Assert.Empty(statesOnly.GetEvents(Id.ID));
        Assert.Equal(1, statesOnly.GetState<Bonus>(Id.ID).Seen);
    }

    [Theory]
    [InlineData(JSONFileStore.Extension)]
    [InlineData(JSONFileStore.CompressedExtension)]
    public void FileStoreReadsBackWhatWasWrittenAcrossReopenings(string extension)
    {
        var path = Path.Combine(Folder, "store" + extension);
        Type[] types = [typeof(Incremented), typeof(Described), typeof(Bonus)];
        // A leap day, a time with seconds, and both nullable forms set, so that each date and time
        // converter must round-trip a real value.
        var described = new Described(Id, new LocalizableString().SetValue(Languages.English, "name").SetValue(Languages.German, "Name"),
            new DateOnly(2024, 2, 29), new TimeOnly(13, 45, 10), new DateOnly(2025, 1, 2), new TimeOnly(8, 30));
        using (var store = new JSONFileStore(path, types))
        {
            store.WriteEvent(new Incremented(Id, 1));
            store.WriteState(new Bonus { ID = Id.ID, Seen = 7 });
            // Called while the store is still open; the copy made next is expected to contain the
            // event already.
            store.GetStoreSize();
            File.Copy(path, Path.Combine(Folder, "copy" + extension));
            using var copy = JSONFileStore.OpenStream(Path.Combine(Folder, "copy" + extension));
            // The stored record puts the short type name first, then Amount before ID, with no
            // spaces.
            Assert.Contains($"\"$type\":\"Incremented\",\"Amount\":1,\"ID\":\"{Id.ID}\"", copy.ReadToEnd());
        }
        // A second opening must find the Bonus state from the first and append to the existing
        // events.
        using (var store = new JSONFileStore(path, types))
        {
            Assert.Equal(7, store.GetState<Bonus>(Id.ID)!.Seen);
            store.WriteEvent(described);
        }

        using var reopened = new JSONFileStore(path, types);
        var events = reopened.GetAllEvents().ToArray();
        Assert.Equal(1, Assert.IsType<Incremented>(events[0]).Amount);
        var back = Assert.IsType<Described>(events[1]);
        Assert.Equal(described.Name, back.Name);
        // LocalizableString does not override Equals, so record equality would compare Name by
        // reference. Copying in the read-back Name compares everything else by value, while the
        // line above compares Name by its translations.
        Assert.Equal(described with { Name = back.Name }, back);
        // Reading by aggregate gives the same two events as reading all of them, since both belong
        // to Id.
        Assert.Equal(events, reopened.GetEvents(Id.ID));
    }

    [Fact]
    public void FileStoreReadsEveryTranslationOfATextAndListsOfTexts()
    {
        var path = Path.Combine(Folder, "store.db");
        var name = new LocalizableString().SetValue(Languages.English, "name").SetValue(Languages.German, "Name");
        using (var store = new JSONFileStore(path, [typeof(Described)]))
        {
            store.WriteEvent(new Described(Id, name, default, default, null, null) { Aliases = [name, name] });
        }
        // Rewrites Name from a list of one-key objects into one object keyed by language, so the
        // reopened store must read that shape too.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"Name\":[{\"en\":\"name\"},{\"de\":\"Name\"}]", "\"Name\":{\"en\":\"name\",\"de\":\"Name\"}"));

        using var reopened = new JSONFileStore(path, [typeof(Described)]);
        var back = Assert.IsType<Described>(Assert.Single(reopened.GetAllEvents()));
        Assert.Equal(name, back.Name);
        // Assert.Equal compares each text translation by translation, because LocalizableString is
        // enumerable.
        Assert.Equal([name, name], back.Aliases!);
    }

    [Fact]
    public void StoreUpgradersRunVersionByVersionAndKeepTheOldFiles()
    {
        var path = Path.Combine(Folder, "store.dbz");
        using (var store = new JSONFileStore(path, [typeof(Incremented)]))
        {
            // Written with no upgraders known, so the raw amount 4 is on disk.
            store.WriteEvent(new Incremented(Id, 4));
        }

        // The upgraders are listed out of order and run by UpgradableVersion: 4 × 10 = 40, then 40
        // + 1 = 41.
        using (var upgraded = new JSONFileStore(path, [typeof(Incremented), typeof(PlusOne), typeof(TimesTen)]))
        {
            Assert.Equal([41], Amounts(upgraded, Id.ID));
        }
        // The steps leave files named with a five-digit version before the extension.
        Assert.True(File.Exists(Path.Combine(Folder, "store.v00001.dbz")));
        Assert.True(File.Exists(Path.Combine(Folder, "store.v00002.dbz")));

        // Reopening with the same upgraders must not apply them again, so the amount stays 41.
        using (var again = new JSONFileStore(path, [typeof(Incremented), typeof(PlusOne), typeof(TimesTen)]))
        {
            Assert.Equal([41], Amounts(again, Id.ID));
        }
        Assert.Throws<ArgumentException>(() => new JSONFileStore(path, [typeof(TimesTen), typeof(MisnumberedUpgrader)]));
        // A set that holds only version 2 is also rejected.
        Assert.Throws<ArgumentException>(() => new JSONFileStore(path, [typeof(PlusOne)]));
    }

    [Fact]
    public void StoreHelperFindsTheStorePathAndTheCallersTypes()
    {
        string In(string folder) => Path.Combine(Folder, folder, "x.db");
        // Replaces the static source of candidate paths with two folders, a then b. It is set back
        // in finally because other code reads the same static.
        StoreHelper.GetApplicationStrings = name => [Path.Combine(Folder, "a", name), Path.Combine(Folder, "b", name)];
        try
        {
            // With no file under either candidate, the first path is chosen.
            Assert.Equal(In("a"), StoreHelper.InitStore("x", compressed: false).StorePath);
            Directory.CreateDirectory(Path.Combine(Folder, "b"));
            // Once a file exists under b, InitStore chooses that existing file over the first
            // candidate.
            File.WriteAllText(In("b"), "");

            var (path, knownTypes) = StoreHelper.InitStore("x", compressed: false);
            Assert.Equal(In("b"), path);
            // The known types include events, upgraders and process managers from this test
            // assembly.
            Assert.Contains(typeof(Incremented), knownTypes);
            Assert.Contains(typeof(TimesTen), knownTypes);
            Assert.Contains(typeof(Bonus), knownTypes);

            StoreHelper.InitStore("x", compressed: false, deleteExisting: true);
            // deleteExisting removes the file that was found.
            Assert.False(File.Exists(In("b")));
        }
        finally
        {
            StoreHelper.GetApplicationStrings = null!;
        }
    }

    [Fact]
    public void CleanUpAndCompressionGiveFilesThatReadBack()
    {
        var path = Path.Combine(Folder, "store.dbz");
        using (var store = new JSONFileStore(path, [typeof(Incremented)]))
        {
            store.WriteEvent(new Incremented(Id, 4));
        }

        // Clean-up leaves a readable store.json beside the compressed file.
        StoreHelper.CleanUpStore(true, path);
        var json = Path.Combine(Folder, "store.json");
        Assert.Contains("\"Amount\":4", File.ReadAllText(json));

        var copy = Path.Combine(Folder, "copy.dbz");
        // Compressing the JSON back gives a .dbz that a JSONFileStore can read.
        JSONFileStore.Compress(json, copy);
        using (var store = new JSONFileStore(copy, [typeof(Incremented)]))
        {
            Assert.Equal([4], Amounts(store, Id.ID));
        }
        // Both directions throw when the target file already exists.
        Assert.Throws<Exception>(() => JSONFileStore.Compress(json, copy));
        Assert.Throws<Exception>(() => JSONFileStore.Decompress(copy, json));
    }
}
