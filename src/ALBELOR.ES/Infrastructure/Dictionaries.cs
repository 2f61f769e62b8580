/*
 * Extension helpers for dictionaries used as multi-maps or lazy caches: each looks the key up once
 * and inserts a fresh value only when the key is absent.
 */
namespace ALBELOR.ES;

public static class DictionaryExtensions
{
    public static void Add<TKey, TValue>(this Dictionary<TKey, HashSet<TValue>> dict, TKey key, TValue value)
    {
        if (!dict.TryGetValue(key, out var set))
            dict.Add(key, set = new());

        // A HashSet ignores a value already present for the key, while the List overload below
        // keeps duplicates.
        set.Add(value);
    }

    public static void Add<TKey, TValue>(this Dictionary<TKey, List<TValue>> dict, TKey key, TValue value)
    {
        if (!dict.TryGetValue(key, out var set))
            dict.Add(key, set = new());

        set.Add(value);
    }

    /// <summary>
    /// getNewValue runs only on a miss and receives the key; its result is stored, so later calls
    /// return that same instance.
    /// </summary>
    public static TValue GetOrCreate<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, Func<TKey, TValue> getNewValue)
    {
        if (!dict.TryGetValue(key, out var value))
            dict.Add(key, value = getNewValue(key));

        return value;
    }
}
