using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Elvoro.Core.Structures.Pools;

/// <summary>
/// A simple per-type GUID-keyed store. Entities are registered once and handed back by identity,
/// so graph references resolve to live shared objects instead of deserializing a copy per slot.
/// Used only on the load path and for checkpoint emission; the runtime graph holds direct references.
/// Note: still stores references in a dictionary; doesn't copy. So editor changes that are not yet committed
/// to a checkpoint will still be seen by all track slots or any entity that references them. 
/// </summary>
public sealed class ObjectPool
{
    // type bucket -> (id -> entity). Keyed by the registered entity type so a combined
    // pass can register several types in one pool without id collisions across types.
    private readonly Dictionary<Type, Dictionary<Guid, object>> _store = new();

    // Register
    /// <summary>
    /// Registers an entity under its own id, bucketed by its declared static type.
    /// Throws on a duplicate registration: each entity is registered exactly once per load pass,
    /// and the two supported dedupe paths (strict: all slots share one instance; consolidating:
    /// first indexed wins, later duplicates are rejected before reaching here) both guarantee it.
    /// A duplicate therefore means caller misuse and must surface rather than be masked.
    /// </summary>
    public void Register<T>(Guid id, T item) where T : class 
    {
        // This check is needed because the class constraint does not stop a null reference at
        // runtime.
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item), $"Cannot register a null {typeof(T).Name} (id {id}) in the pool.");
        }

        // The bucket key is typeof(T), the static type at the call site, not item.GetType(). The
        // same object registered as a base type and as its concrete type therefore lands in two
        // separate buckets.
        if (!_store.TryGetValue(typeof(T), out var bucket))
        {
            _store[typeof(T)] = bucket = new Dictionary<Guid, object>();
        }

        
        // TryAdd makes the check and the insert a single step. A duplicate id in the bucket throws
        // and leaves the first instance in place.
        if (!bucket.TryAdd(id, item))
        {
            throw new InvalidOperationException(
                $"Duplicate registration: {typeof(T).Name} with id {id} is already in the pool. " +
                $"Each entity must be registered exactly once during a load pass.");
        }
    }

    // Get
    public T Get<T>(Guid id) where T : class =>
        (T?)(_store.TryGetValue(typeof(T), out var bucket) && bucket.TryGetValue(id, out var obj)
            ? obj
            : throw new KeyNotFoundException($"{typeof(T).Name} {id} not found in pool."));

    /// <summary>
    /// The lookup uses typeof(T) exactly, so an item registered under a derived type is not found
    /// through its base type unless it was also aliased.
    /// </summary>
    public bool TryGet<T>(Guid id, [NotNullWhen(true)] out T? item) where T : class
    {
        if (_store.TryGetValue(typeof(T), out var bucket) && bucket.TryGetValue(id, out var obj))
        {
            // A direct cast, so a bucket entry can only ever hold objects registered under that
            // same T.
            item = (T)obj;

            return true;
        }

        item = null;
        
        return false;
    }

    /// <summary>
    /// Reflection-based probe: returns a resolved item stored under an exact <paramref name="type"/>.
    /// Use only for cross-runtime consolidation (searching a pool by assembled runtime type); prefer
    /// the static <see cref="TryGet{T}"/> anywhere the type is known.
    /// </summary>
    public bool TryGet(Type type, Guid id, [NotNullWhen(true)] out object? item)
    {
        // The type must match the registered bucket key exactly. No assignability or inheritance
        // search is done.
        if (_store.TryGetValue(type, out var bucket) && bucket.TryGetValue(id, out var obj))
        {
            item = obj;
            return true;
        }
        item = null;
        return false;
    }

    /// <summary>Returns null when id is null or not found.</summary>
    public T? TryGetNullable<T>(Guid? id) where T : class =>
        id is null ? null : TryGet<T>(id.Value, out var item) ? item : null;

    // Enumeration
    public IReadOnlyList<T> GetAll<T>() where T : class =>
        _store.TryGetValue(typeof(T), out var bucket)
            ? bucket.Values.Cast<T>().ToList()
            : Array.Empty<T>();

    /// <summary>
    /// Registers an already-pool-resolved instance under an additional ancestor-typed alias.
    /// The instance's concrete type must already hold <paramref name="id"/> in its own bucket
    /// (registered via the polymorphic base), so the same object answers both the concrete-type
    /// and the <typeparamref name="TBase"/> lookups. Used by the combined pass to expose one item
    /// projected to several runtime types without deserializing a duplicate per runtime.
    /// </summary>
    public void RegisterAlso<TBase>(Guid id, TBase item) where TBase : class
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item), $"Cannot alias-register a null {typeof(TBase).Name} (id {id}) in the pool.");
        }

        // GetType returns the runtime type, so the precondition is checked against the concrete
        // bucket even when TBase is an ancestor.
        var concreteType = item.GetType();

        if (!_store.TryGetValue(concreteType, out var bucket) || !bucket.ContainsKey(id))
        {
            throw new InvalidOperationException(
                $"RegisterAlso: {concreteType.Name} {id} must be registered under its concrete type " +
                $"via Register<{concreteType.Name}> before aliasing as {typeof(TBase).Name}.");
        }

        // This registers under typeof(TBase), a separate bucket. Aliasing twice under the same
        // TBase hits the duplicate check and throws.
        Register(id, item);
    }
}
