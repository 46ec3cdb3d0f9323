using Elvoro.Core.Ids;

namespace Elvoro.Core.CommandCore;

/// <summary>
/// Reflection walk over the object graph under a root. Class instances are visited once,
/// collections are enumerated, and fields are read only on types from the program's own
/// namespaces. Structs are transparent value data: descended without membership.
/// </summary>
public static class PayloadIdClosure
{
    /// <param name="payload">root to walk</param>
    public static IReadOnlyList<T> EnumerateInstances<T>(object? payload) where T : class
    {
        // Matches are collected in pop order, which is depth-first from the stack and not
        // declaration order.
        var matches = new List<T>();
        // A null root gives an empty list and no walk.
        if (payload is null) return matches;
        // Reference equality, so objects that override Equals are still counted by identity and
        // cycles end.
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        // The root itself is tested as well, so a root that is a T comes back as the first match.
        var matched = new HashSet<object>(ReferenceEqualityComparer.Instance);
        Walk(payload, visited, value => { if (value is T match && matched.Add(match)) matches.Add(match); });
        return matches;
    }

    /// <summary>
    /// Iterative on purpose: a
    /// recursive walk over an unboundedly deep structure was the overlay-rotation stack
    /// overflow waiting to happen again.
    /// </summary>
    private static void Walk(object root, HashSet<object> visited, Action<object?>? onVisit = null)
    {
        // An explicit stack means depth is limited by the heap, not by the call stack.
        var pending = new Stack<object>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            // The visit callback runs before any filtering, so ids, strings and primitives can
            // also be matched.
            var value = pending.Pop();
            onVisit?.Invoke(value);

            // Ids are leaves: their inner fields are never walked.
            if (value is Guid || value is IEntityId)
                continue;

            // These leaf types hold no references worth following.
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum
                || value is string || value is decimal
                || value is DateTime || value is DateTimeOffset || value is TimeSpan)
                continue;

            // Boxed struct identity is the copy it came from, so value types enumerate unguarded.
            //
            // The ceiling is a safety valve, not a dial: snapshots are frozen and cannot cycle,
            // and every shipped payload settles around two thousand visits.
            if (!type.IsValueType && visited.Count < MaxVisited && !visited.Add(value))
                continue;

            // Once the ceiling is reached nothing more is queued. Key and Value of a pair are
            // state, so both halves are queued.
            if (visited.Count >= MaxVisited || TryQueueKeyValuePair(value, type, pending))
                continue;

            // Collections: the elements are queued, the collection itself carries no identity.
            if (value is System.Collections.IEnumerable batch and not string)
            {
                // Null elements are dropped here, so the visit callback never receives null.
                foreach (var item in batch)
                    if (item is not null)
                        pending.Push(item);
            }
            else
            {
                // Only fields declared on the program's own types are read; foreign types'
                // field surface is not ours to walk.
                if (IsOwnedNamespace(type))
                    foreach (var field in AllInstanceFields(type))
                    {
                        // Fields holding delegates are skipped, so captured targets are not
                        // walked.
                        if (typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;   // captured methods don't carry id data
                        object? fieldValue;
                        // A field that fails to read is skipped instead of aborting the walk.
                        try { fieldValue = field.GetValue(value); } catch { continue; }
                        if (fieldValue is not null)
                            pending.Push(fieldValue);
                    }
            }
        }
    }

    /// <summary>
    /// The visit count at which a walk stops exploring. A real payload settles around two
    /// thousand; the walk returns whatever it had found by then.
    /// </summary>
    private const int MaxVisited = 20_000;

    /// <remarks>
    /// <c>KeyValuePair&lt;,&gt;</c> is a value type, so the visited-set gate lets pairs through —
    /// their Key and Value are state the closure must reach, and
    /// this is how it does. Purely internal: none of this is in the assembly's signature.
    /// </remarks>
    private static bool TryQueueKeyValuePair(object value, Type type, Stack<object> pending)
    {
        // Only a closed KeyValuePair<,> counts as a pair here; other generic structs fall through
        // to the general walk.
        if (!type.IsGenericType
            || type.GetGenericTypeDefinition() != typeof(KeyValuePair<,>))
            return false;

        // Read through reflection because the key and value types are not known at compile time.
        var key = type.GetProperty("Key")?.GetValue(value);
        var pairValue = type.GetProperty("Value")?.GetValue(value);
        if (key is not null) pending.Push(key);
        if (pairValue is not null) pending.Push(pairValue);
        return true;
    }

    /// <summary>
    /// Walks up the base types until one falls outside the owned namespaces, so the fields of
    /// foreign base classes are never read.
    /// </summary>
    private static IEnumerable<System.Reflection.FieldInfo> AllInstanceFields(Type type)
    {
        var current = type;
        while (current is not null && IsOwnedNamespace(current))
        {
            // GetFields with DeclaredOnly left out may also return inherited public fields, so the
            // same field can be read at more than one level.
            foreach (var field in current.GetFields(System.Reflection.BindingFlags.Public
                                                    | System.Reflection.BindingFlags.NonPublic
                                                    | System.Reflection.BindingFlags.Instance))
                yield return field;
            // At System.Object or a foreign base the loop stops.
            current = current.BaseType;
        }
    }

    /// <summary>
    /// Every namespace in this solution is `Elvoro.*`.
    /// </summary>
    private static bool IsOwnedNamespace(Type type) =>
        type.Namespace is { } ns && ns.StartsWith("Elvoro.", StringComparison.Ordinal);
}
