namespace MediaBridge.Services;

/// <summary>
/// A lookup that stands for one operation: each key is loaded once and its
/// value reused until the cache is cleared.
///
/// Construct one per operation and let the operation release it.
/// </summary>
internal sealed class OperationLookupCache<TKey, TValue>(IEqualityComparer<TKey>? comparer = null)
    where TKey : notnull
{
    /// <summary>
    /// A null comparer falls back to the default equality for TKey.
    /// </summary>
    private readonly Dictionary<TKey, TValue> _values = new(comparer);

    internal TValue GetOrAdd(TKey key, Func<TKey, TValue> load)
    {
        // A load that throws adds nothing, so the same key is loaded again next time.
        if (!_values.TryGetValue(key, out var value))
        {
            value = load(key);
            _values.Add(key, value);
        }

        return value;
    }

    internal void Clear() => _values.Clear();
}
