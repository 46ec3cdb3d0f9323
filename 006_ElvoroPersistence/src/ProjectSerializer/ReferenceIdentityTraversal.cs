/*
 * Provides id-checked deduplication for persistence traversals. ReferenceIdentityTracker remembers
 * the first object seen for each id. Distinct filters a sequence through one tracker, and
 * BreadthFirst walks a tree or graph with one, expanding an item's children only on its first
 * observation. Both sequences are lazy, so checks and exceptions happen while the caller
 * enumerates.
 */
using Elvoro.Persistence.SaveFeatures;

namespace Elvoro.Persistence.ProjectSerializer;

internal sealed class ReferenceIdentityTracker<T>
    where T : class
{
    private readonly string _entityDescription;
    private readonly Func<T, Guid> _identityOf;
    /// <summary>
    /// Maps each observed id to the first instance seen with it.
    /// </summary>
    private readonly Dictionary<Guid, T> _observations = [];

    internal ReferenceIdentityTracker(Func<T, Guid> identityOf, string entityDescription)
    {
        ArgumentNullException.ThrowIfNull(identityOf);
        ArgumentException.ThrowIfNullOrWhiteSpace(entityDescription);

        _identityOf = identityOf;
        _entityDescription = entityDescription;
    }

    /// <summary>
    /// Returns true the first time an id is seen and false when the same reference comes again. It
    /// throws PersistenceException for an empty id, or when a different object reuses a seen id.
    /// For example, A(id 1) gives true, A again gives false, and B(id 1) throws.
    /// </summary>
    internal bool Observe(T item)
    {
        ArgumentNullException.ThrowIfNull(item);

        Guid id = _identityOf(item);
        if (id == Guid.Empty)
        {
            throw new PersistenceException(
                $"A {_entityDescription} has an empty entity id.",
                "traverse persistence graph");
        }

        if (_observations.TryGetValue(id, out T? existing))
        {
            if (!ReferenceEquals(existing, item))
            {
                throw new PersistenceException(
                    $"Distinct {_entityDescription} objects share entity id '{id:D}'.",
                    "traverse persistence graph");
            }

            return false;
        }

        _observations.Add(id, item);
        return true;
    }
}

internal static class ReferenceIdentityTraversal
{
    /// <summary>
    /// Because this is an iterator, its argument checks run only when enumeration begins, not at
    /// the call.
    /// </summary>
    internal static IEnumerable<T> Distinct<T>(
        IEnumerable<T> source,
        Func<T, Guid> identityOf,
        string entityDescription)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(identityOf);
        ArgumentException.ThrowIfNullOrWhiteSpace(entityDescription);

        ReferenceIdentityTracker<T> observations = new(identityOf, entityDescription);
        foreach (T item in source)
        {
            if (observations.Observe(item))
            {
                yield return item;
            }
        }
    }

    internal static IEnumerable<T> BreadthFirst<T>(
        IEnumerable<T> roots,
        Func<T, IEnumerable<T>> childrenOf,
        Func<T, Guid> identityOf,
        string entityDescription)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(childrenOf);
        ArgumentNullException.ThrowIfNull(identityOf);
        ArgumentException.ThrowIfNullOrWhiteSpace(entityDescription);

        // Arguments are validated here at call time; the tracker is created once and carried by
        // the returned sequence.
        return BreadthFirst(roots, childrenOf, new ReferenceIdentityTracker<T>(identityOf, entityDescription));
    }

    internal static IEnumerable<T> BreadthFirst<T>(
        IEnumerable<T> roots,
        Func<T, IEnumerable<T>> childrenOf,
        ReferenceIdentityTracker<T> observations)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(childrenOf);
        ArgumentNullException.ThrowIfNull(observations);

        Queue<T> pending = new(roots);
        while (pending.Count > 0)
        {
            T item = pending.Dequeue();
            // Children are enqueued only for a newly observed item, so a node shared by several
            // parents or lying on a cycle is expanded once.
            if (observations.Observe(item))
            {
                yield return item;
                foreach (T child in childrenOf(item))
                {
                    pending.Enqueue(child);
                }
            }
        }
    }
}
