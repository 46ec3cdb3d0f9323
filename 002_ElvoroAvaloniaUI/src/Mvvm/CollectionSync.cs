/*
 * Updates an ObservableCollection in place to match a target list, using Move, Insert, replacement
 * and trailing RemoveAt so each edit raises its own change notification instead of a reset. One
 * method matches items by a key and may swap in updated instances; the other matches by equality.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Elvoro.AvaloniaUI.Mvvm
{
    // Brings an observable collection in line with a target list by moving, inserting and removing
    // items rather than clearing it.
    public static class CollectionSync
    {
        /// <summary>
        /// Example: vms [B, A] against models [A, C] moves A to 0 giving [A, B], inserts C at 1
        /// giving [A, C, B], and the trim drops B.
        /// </summary>
        public static void ReconcileById<TModel, TVm, TKey>(this ObservableCollection<TVm> vms, IReadOnlyList<TModel> models, Func<TModel, TKey> modelKey, Func<TVm, TKey> vmKey, Func<TModel, TVm> create, Func<TModel, TVm, TVm>? update = null)
            where TKey : notnull
        {
            var existingByKey = new Dictionary<TKey, TVm>(vms.Count);
            foreach (TVm vm in vms)
            {
                // If two view models share a key, the later one wins and the earlier is left
                // unmatched.
                existingByKey[vmKey(vm)] = vm;
            }

            for (int index = 0; index < models.Count; index++)
            {
                TModel model = models[index];
                if (existingByKey.TryGetValue(modelKey(model), out TVm? existing))
                {
                    int currentIndex = vms.IndexOf(existing);
                    TVm updated = update == null ? existing : update(model, existing);
                    // A new instance returned by update replaces the old one at its current slot
                    // before being moved into position.
                    if (!ReferenceEquals(updated, existing))
                    {
                        vms[currentIndex] = updated;
                    }

                    if (currentIndex != index)
                    {
                        vms.Move(currentIndex, index);
                    }
                }
                else
                {
                    vms.Insert(index, create(model));
                }
            }

            // Items that were neither matched nor inserted drift toward the tail, where this trim
            // removes them.
            while (vms.Count > models.Count)
            {
                vms.RemoveAt(vms.Count - 1);
            }
        }

        public static void SyncInPlace<T>(this ObservableCollection<T> collection, IReadOnlyList<T> target)
        {
            var wanted = new HashSet<T>(target);
            // Walks backward so RemoveAt does not shift the indexes still to be checked.
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(collection[i]))
                {
                    collection.RemoveAt(i);
                }
            }

            for (int index = 0; index < target.Count; index++)
            {
                T item = target[index];
                // Example: [a, b] against [b, a] finds b at 1 and moves it to 0, after which a
                // already matches. Only positions after index are searched, since earlier ones are
                // settled.
                if (index >= collection.Count || !Equals(collection[index], item))
                {
                    int found = -1;
                    for (int j = index + 1; j < collection.Count; j++)
                    {
                        if (Equals(collection[j], item))
                        {
                            found = j;
                            break;
                        }
                    }

                    if (found >= 0)
                    {
                        collection.Move(found, index);
                    }
                    else
                    {
                        collection.Insert(index, item);
                    }
                }
            }

            while (collection.Count > target.Count)
            {
                collection.RemoveAt(collection.Count - 1);
            }
        }
    }
}
