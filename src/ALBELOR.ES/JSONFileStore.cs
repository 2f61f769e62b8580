/*
 * Keeps an append-only log of events and state snapshots in one file, one JSON record per line,
 * and mirrors it in memory. The file is LZ4-compressed when its extension is .dbz. Construction
 * runs in a fixed order: find upgraders among the known types, rewrite the file through each
 * needed upgrader, replay the file into the in-memory lists and maps, then open an append writer
 * with a background flush thread. Writes go to the file first and then to memory, both under
 * WriterLock, which also guards index reads and flushing. The first record of the file is a
 * StoreVersion header that drives upgrading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ALBELOR.ES.Converters;
using ALBELOR.JsonConverters;
using ALBELOR.Logging;
using ALBELOR.MQ;
using ALBELOR.Sys;
using LZ4;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace ALBELOR.ES;

public class JSONFileStore : IDisposable, IStore
{
    private readonly string FilePath;
    /// <summary>
    /// Aggregate events grouped by their ID, in write order; filled only through AddEvent.
    /// </summary>
    private readonly Dictionary<Guid, List<IEvent>> _EventsById = new();
    /// <summary>
    /// Every event in load and write order, aggregate or not.
    /// </summary>
    private readonly List<IEvent> _Events = [];
    /// <summary>
    /// Latest state per (state ID, type); a later record for the same key replaces the earlier one.
    /// </summary>
    private readonly Dictionary<(Guid id, Type type), IState> _States = [];
    private readonly JsonSerializer Serializer;
    private JsonTextWriter? Writer;
    /// <summary>
    /// Guards Writer, NeedsFlush, the event indexes and the state map, and is the monitor the flush
    /// thread waits on.
    /// </summary>
    private readonly object WriterLock = new();

    private static bool WithCompression(string filePath)
    {
        // Case-insensitive: "store.DBZ" is compressed, "store.db" is not.
        return Path.GetExtension(filePath).ToLower() == CompressedExtension;
    }
    public const string Extension = ".db";
    public const string CompressedExtension = ".dbz";

    public JSONFileStore(string filePath, IEnumerable<Type> knownTypes) : this(filePath, knownTypes, null)
    {
    }

    public JSONFileStore(string filePath, IEnumerable<Type> knownTypes, Func<Type, JsonConverter?>? additionalContracts)
    {
        // StoreVersion must be bindable so the header record deserializes during LoadFromFile; the
        // known types also supply the upgraders.
        knownTypes = knownTypes.Append(typeof(StoreVersion));
        FilePath = filePath;
        Serializer = CreateSerializer(knownTypes, new ContractResolver(additionalContracts));
        var upgraders = GetUpgraders(knownTypes);
        Log.Info("store upgrade started");
        var sw = Stopwatch.GetTimestamp();
        while (TryUpgradeStore(upgraders)) { } // reiterate upgrade, do not assume that after one upgrade operation version is at its final after upgrades
        Log.Info($"store upgrade finished in {Stopwatch.GetElapsedTime(sw)}");
        Log.Info("store loading started");
        sw = Stopwatch.GetTimestamp();
        LoadFromFile();
        Log.Info($"store loading finished in {Stopwatch.GetElapsedTime(sw)}");
        // The writer is opened only after upgrading and loading, because upgrading moves files and
        // the writer appends to FilePath.
        CreateWriter();
    }

    /// <summary>
    /// Implementations are found among the known types and created through a parameterless
    /// constructor; UpgradableVersion is the store version an upgrader reads, and the pass that
    /// runs it writes version + 1.
    /// </summary>
    public abstract class StoreUpgrader
    {
        protected const string DEFAULT_GUID = "00000000-0000-0000-0000-000000000000";
        public abstract int UpgradableVersion { get; }
        public abstract bool NeedsUpgrade(JObject jObject);
        public abstract IEnumerable<JObject> Upgrade(JObject jObject);
    }

    private StoreUpgrader[] GetUpgraders(IEnumerable<Type> knownTypes)
    {
        // Ordered by version, so when the checks below pass, index i holds version i + 1.
        var upgraders = knownTypes.Where(typeof(StoreUpgrader).IsAssignableFrom).Select(Activator.CreateInstance)
            .OfType<StoreUpgrader>().OrderBy(u => u.UpgradableVersion).ToArray();
        Log.Info($"{upgraders.Length} JSON file store upgraders found");
        if (upgraders.Length == 0)
        {
            return upgraders;
        }
        if (upgraders[0].UpgradableVersion != 1)
        {
            throw new ArgumentException($"oldest upgrader does not have correct upgradable version (should be 1, is {upgraders[0].UpgradableVersion})");
        }
        if (upgraders[^1].UpgradableVersion != upgraders.Length)
        {
            throw new ArgumentException($"newest upgrader does not have correct upgradable version (should be {upgraders.Length}, is {upgraders[^1].UpgradableVersion})");
        }

        // Versions must run 1..N without gaps or duplicates: {1,2,3} passes, {1,3} fails the
        // newest check (3 vs 2), and {1,2,2,4} fails here at index 2.
        for (int i = 0; i < upgraders.Length; i++)
        {
            if (upgraders[i].UpgradableVersion != i + 1)
            {
                throw new ArgumentException($"upgradable version of upgrader [{upgraders[i].GetType().FullName}] does not seem to be correct (expected {i + 1}, got {upgraders[i].UpgradableVersion})");
            }
        }
        return upgraders;
    }

    /// <summary>
    /// Performs one upgrade pass and returns true when the file was rewritten, so the constructor
    /// calls it until it returns false. Example with upgraders 1..3 and a header of version 2: pass
    /// one applies upgrader 2 and writes header 3, pass two applies upgrader 3 and writes header 4,
    /// and pass three finds no upgrader for 4 and stops.
    /// </summary>
    private bool TryUpgradeStore(IEnumerable<StoreUpgrader> upgraders)
    {
        // Uses its own settings so the header is written with a $type of the bare alias
        // StoreVersion, which is what the check on the first record compares against.
        void writeVersion(StreamWriter _writer, StoreVersion _version)
        {
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Objects,
                SerializationBinder = new KnownTypesBinder([typeof(StoreVersion)])
            };
            var line = JsonConvert.SerializeObject(_version, settings);
            _writer.WriteLine(line);
        }

        if (!upgraders.Any())
        {
            return false;
        }
        // For "store.db" this is "store.tmp.db"; keeping the extension keeps the temporary file
        // compressed when the store is.
        string tmpFilePath = Path.ChangeExtension(FilePath, ".tmp" + Path.GetExtension(FilePath));
        StoreUpgrader? upgrader = null;
        int version = -1;
        StreamWriter writer = null!;
        // The wrapper lets the using block dispose a writer that is created later inside the loop.
        // That way the temp file is flushed and closed before the moves below, and also on an
        // early return.
        using (var disposables = new DisposableWrapper())
        {
            foreach (var record in GetAllEntriesFromFile(r => JObject.Load(r)))
            {
                // Only the first record decides the version; a file without a StoreVersion header
                // counts as version 1, and its first record is then upgraded like any other.
                if (upgrader is null)
                {
                    version = 1;
                    bool hasStoreVersion = false;
                    if (record["$type"]?.Value<string>() == nameof(StoreVersion))
                    {
                        version = record["Version"]!.Value<int>();
                        hasStoreVersion = true;
                    }
                    upgrader = upgraders.FirstOrDefault(u => u.UpgradableVersion == version);
                    // No upgrader for the current version means the store is up to date, e.g.
                    // version 4 with upgraders 1..3.
                    if (upgrader is null)
                    {
                        return false;
                    }
                    StoreVersion newVersion = new(version + 1);
                    // CreateStream appends, so a temporary file left from an interrupted pass must
                    // be removed first.
                    File.Delete(tmpFilePath);
                    writer = CreateStream(tmpFilePath);
                    disposables.Disposable = writer;
                    writeVersion(writer, newVersion);
                    if (hasStoreVersion)
                    {
                        // The old header is replaced by the one just written, so it is not copied.
                        continue;
                    }
                }
                if (upgrader.NeedsUpgrade(record))
                {
                    foreach (var upgraded in upgrader.Upgrade(record))
                    {
                        writer.WriteLine(upgraded.ToString(Formatting.None));
                    }
                }
                else
                {
                    writer.WriteLine(record.ToString(Formatting.None));
                }
            }
        }
        // Still -1 only when the file is missing or has no records: a new store starts at the
        // newest version, one past the highest upgrader.
        if (version == -1)
        {
            using var w = CreateStream(FilePath);
            writeVersion(w, new StoreVersion(upgraders.Max(u => u.UpgradableVersion) + 1));
            return false;
        }
        // Keeps the pre-upgrade file beside the store, e.g. version 2 of "store.db" becomes
        // "store.v00002.db", then moves the upgraded file into place.
        File.Move(FilePath, Path.Combine(Path.GetDirectoryName(FilePath)!,
            Path.GetFileNameWithoutExtension(FilePath) + $".v{version:00000}" + Path.GetExtension(FilePath)));
        File.Move(tmpFilePath, FilePath);
        return true;
    }

    public static StreamReader OpenStream(string path)
    {
        Stream stream = new FileStream(path, FileMode.Open);
        if (WithCompression(path))
        {
            stream = new LZ4Stream(stream, LZ4StreamMode.Decompress);
        }
        return new StreamReader(stream);
    }

    public static StreamWriter CreateStream(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Append mode keeps existing records; FileShare.Read lets the file be opened for reading
        // while this writer holds it.
        Stream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        if (WithCompression(path))
        {
            stream = new LZ4Stream(stream, LZ4StreamMode.Compress);
        }
        return new StreamWriter(stream);
    }

    /// <summary>
    /// Refuses to overwrite an existing target; the input is copied byte for byte into the LZ4
    /// stream.
    /// </summary>
    public static void Compress(string uncompressedPath, string compressedPath)
    {
        if (File.Exists(compressedPath))
        {
            throw new Exception("file " + compressedPath + " already exists");
        }
        using var input = new FileStream(uncompressedPath, FileMode.Open);
        using var cs = new FileStream(compressedPath, FileMode.Create);
        using var output = new LZ4Stream(cs, LZ4StreamMode.Compress);
        input.CopyTo(output);
    }

    public static void Decompress(string compressedPath, string uncompressedPath)
    {
        if (File.Exists(uncompressedPath))
        {
            throw new Exception("file " + uncompressedPath + " already exists");
        }
        using var cs = new FileStream(compressedPath, FileMode.Open);
        using var input = new LZ4Stream(cs, LZ4StreamMode.Decompress);
        using var output = new FileStream(uncompressedPath, FileMode.Create);
        input.CopyTo(output);
    }

    [MemberNotNull(nameof(Writer))]
    private void CreateWriter()
    {
        Writer = new JsonTextWriter(CreateStream(FilePath))
        {
            Formatting = Formatting.None,
        };
        // Buffered writes reach the file only when AutoFlush, GetStoreSize or Dispose flushes
        // them.
        Tools.StartBackgroundThread("AutoFlush", AutoFlush);
    }

    public static JsonSerializer CreateSerializer(IEnumerable<Type> knownTypes, IContractResolver contractResolver)
    {
        // TypeNameHandling.Auto writes $type only where the runtime type differs from the declared
        // one. WriteObject declares object, so every record carries it, and the binder shortens it
        // to an alias. Default and null values are left out, so they read back as the type's
        // defaults.
        var serializer = new JsonSerializer()
        {
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new KnownTypesBinder(knownTypes),
            ContractResolver = contractResolver,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
        };
        // Enums are stored by member name as declared, not by number.
        serializer.Converters.Add(new StringEnumConverter()
        {
            NamingStrategy = null,
        });
        return serializer;
    }

    public class ContractResolver : DefaultContractResolver
    {
        private readonly Func<Type, JsonConverter?>? AdditionalContracts;

        public ContractResolver(Func<Type, JsonConverter?>? additionalContracts)
        {
            AdditionalContracts = additionalContracts;
        }

        /// <summary>
        /// Attaches converters to a few fixed types; the caller's callback is consulted only for
        /// types not matched here, and a null from it leaves the default contract unchanged.
        /// </summary>
        protected override JsonContract CreateContract(Type objectType)
        {
            var contract = base.CreateContract(objectType);
            if (objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(AggregateID<>))
            {
                // The converter is closed over the same type argument, e.g. AggregateID<Order>
                // gets AggregateIDConverter<Order>.
                var t = objectType.GetGenericArguments().First();
                Type @type = typeof(AggregateIDConverter<>).MakeGenericType([t]);
                contract.Converter = (JsonConverter?)Activator.CreateInstance(@type);
            }
            else if (objectType == typeof(LocalizableString))
            {
                contract.Converter = new LocalizableStringConverter();
            }
            else if (objectType == typeof(TimeOnly))
            {
                contract.Converter = new TimeOnlyJsonConverter();
            }
            else if (objectType == typeof(TimeOnly?))
            {
                contract.Converter = new NullableTimeOnlyJsonConverter();
            }
            else if (objectType == typeof(DateOnly))
            {
                contract.Converter = new DateOnlyJsonConverter();
            }
            else if (objectType == typeof(DateOnly?))
            {
                contract.Converter = new NullableDateOnlyJsonConverter();
            }
            else
            {
                var additional = AdditionalContracts?.Invoke(objectType);
                if (additional is not null)
                {
                    contract.Converter = additional;
                }
            }
            return contract;
        }
    }

    /// <summary>
    /// Every event goes into the ordered list; only aggregate events are also indexed by ID, so
    /// GetEvents returns only aggregate events.
    /// </summary>
    private void AddEvent(IEvent @event)
    {
        _Events.Add(@event);
        if (@event is IAggregateEvent ae)
        {
            if (!_EventsById.TryGetValue(ae.ID, out var list))
            {
                list = [];
                _EventsById.Add(ae.ID, list);
            }
            list.Add(ae);
        }
    }

    /// <summary>
    /// Replays the whole file: events in order, and for states the last record per key wins. Here
    /// states are keyed by their runtime type, whereas WriteState keys by its generic argument, so
    /// after a reload GetState&lt;T&gt; finds a state only when T is its exact type.
    /// </summary>
    private void LoadFromFile()
    {
        foreach (var e in GetAllEntriesFromFile(Read))
        {
            if (e is IEvent ie)
            {
                AddEvent(ie);
            }
            else if (e is IState @is)
            {
                SetState(@is.GetType(), @is);
            }
            else if (e is StoreVersion sv)
            {
                Version = sv;
            }
        }
    }

    /// <summary>
    /// Lazily yields one value per top-level JSON record; SupportMultipleContent lets the reader
    /// continue past the end of each object, so the callback must consume a whole object. A missing
    /// file yields nothing.
    /// </summary>
    private IEnumerable<T> GetAllEntriesFromFile<T>(Func<JsonTextReader, T> read)
    {
        if (File.Exists(FilePath))
        {
            using var stream = OpenStream(FilePath);
            using var reader = new JsonTextReader(stream) { SupportMultipleContent = true };
            while (reader.Read())
            {
                yield return read(reader);
            }
        }
    }

    private StoreVersion? Version;

    private object Read(JsonTextReader reader)
    {
        // The concrete type comes from each record's $type.
        return Serializer.Deserialize(reader)!;
    }

    public IEnumerable<IEvent> GetEvents(Guid id)
    {
        // Returns a copy so callers can enumerate while other threads append.
        lock (WriterLock)
            return _EventsById.TryGetValue(id, out var events) ? events.ToArray() : [];
    }

    /// <summary>
    /// Caller must hold WriterLock. The newline keeps one record per line, the same layout the
    /// upgrade pass writes.
    /// </summary>
    private void WriteObject(object obj)
    {
        Serializer.Serialize(Writer!, obj, typeof(object));
        Writer!.WriteWhitespace(Environment.NewLine);
        NeedsFlush = true;
    }

    /// <summary>
    /// The file is written before memory, so if serialization throws, the in-memory indexes stay
    /// unchanged.
    /// </summary>
    public void WriteEvent(IEvent @event)
    {
        lock (WriterLock)
        {
            WriteObject(@event);
            AddEvent(@event);
        }
    }

    public T? GetState<T>(Guid id) where T : IState
    {
        lock (WriterLock)
            return (T?)_States.GetValueOrDefault((id, typeof(T)));
    }

    public void WriteState<T>(T state) where T : IState
    {
        lock (WriterLock)
        {
            WriteObject(state);
            SetState(state);
        }
    }

    private void SetState<T>(T state) where T : IState
    {
        _States[(state.ID, typeof(T))] = state;
    }

    private void SetState(Type type, IState state)
    {
        _States[(state.ID, type)] = state;
    }

    private const int FlushIntervalMs = 5000;
    private bool NeedsFlush;

    /// <summary>
    /// Monitor.Wait releases WriterLock while waiting, so writers are blocked only during a flush.
    /// The thread wakes every 5 seconds or when Dispose pulses. After Dispose, Writer is null and
    /// each wake-up returns at once from FlushInternal.
    /// </summary>
    private void AutoFlush()
    {
        lock (WriterLock)
            while (true)
            {
                Monitor.Wait(WriterLock, FlushIntervalMs);
                FlushInternal();
            }
    }

    public long GetStoreSize()
    {
        lock (WriterLock)
        {
            // Flushing first makes the reported length include buffered writes.
            FlushInternal();
            return new FileInfo(FilePath).Length;
        }
    }

    /// <summary>
    /// Flush errors are logged and swallowed; NeedsFlush then stays true, so the next tick tries
    /// again.
    /// </summary>
    private void FlushInternal()
    {
        if (Writer is null)
        {
            return;
        }
        try
        {
            if (NeedsFlush)
            {
                Writer.Flush();
                NeedsFlush = false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"problem flushing {nameof(JSONFileStore)}");
        }
    }

    public void Dispose()
    {
        lock (WriterLock)
        {
            if (Writer is not null)
            {
                // Closing flushes and releases the file; the pulse wakes the flush thread instead
                // of leaving it to sleep out the interval.
                Writer.Close();
                Writer = null;
                Monitor.Pulse(WriterLock);
            }
        }
    }

    public IEnumerable<IEvent> GetAllEvents()
    {
        // The count is taken once, so events added during enumeration are not yielded.
        for (int count = _Events.Count, i = 0; i < count; i++)
        {
            yield return _Events[i];
        }
    }

    /// <summary>
    /// Header record written first in the file; Version is the store format the following records
    /// use.
    /// </summary>
    private class StoreVersion
    {
        public int Version { get; }

        public StoreVersion(int version)
        {
            Version = version;
        }
    }

    private class DisposableWrapper : IDisposable
    {
        public IDisposable? Disposable { get; set; }

        public void Dispose()
        {
            Disposable?.Dispose();
        }
    }
}
