namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// Two strategies the compositor's mark/hash stores keep re-deriving, named once: (1) keyed-entry
/// reconciliation inside a begin/end pass — upsert or keep each live key, then prune the rest, so the store
/// becomes exactly the current set — and (2) hash-gated mark-on-change — stamp a new version only when a
/// key's content hash has actually changed. The per-store entry records, version constants, and
/// observable accessors stay on the owner; the engine supplies only each entry's key, hash, and version.
/// </summary>
/// <typeparam name="TKey">The store's node/stencil identity key.</typeparam>
/// <typeparam name="TEntry">The owner's per-key record (e.g. a fingerprint or mark record).</typeparam>
public abstract class ReconcilingStore<TKey, TEntry> where TKey : notnull {
    /// <summary>
    /// Holds the current entry per key; it is the only state Count, TryGet and the prune read.
    /// </summary>
    private readonly Dictionary<TKey, TEntry> _entries = [];
    /// <summary>
    /// Reused scratch list for keys to prune, because removing from _entries while walking its Keys
    /// would throw.
    /// </summary>
    private readonly List<TKey> _pruneBuf = [];
    /// <summary>
    /// Keys upserted or kept in the current pass; it is also left filled after the pass, so
    /// Backfill can ask which keys the last pass saw.
    /// </summary>
    private readonly HashSet<TKey> _seen = [];
    /// <summary>
    /// Guards against nested passes and against Upsert or Keep outside a pass, and Backfill inside
    /// one.
    /// </summary>
    private bool _inPass;

    /// <summary>The number of tracked entries — the owner's observable cardinality.</summary>
    public int Count {
        get { return _entries.Count; }
    }

    /// <summary>
    /// Opens a reconcile pass: clears the seen set, and the returned scope's
    /// <see cref="ReconcilePass.Dispose"/> prunes every entry not upserted or kept inside it.
    /// Passes do not nest.
    /// </summary>
    protected ReconcilePass BeginReconcile() {
        // A second open pass would clear _seen under the first and make its prune drop live keys.
        if (_inPass)
            throw new System.InvalidOperationException("A reconcile pass is already open on this store.");
        _inPass = true;
        // Clearing here rather than in EndReconcile keeps the last pass's seen set readable by
        // Backfill between passes.
        _seen.Clear();
        return new ReconcilePass(this);
    }

    /// <summary>
    /// Upserts <paramref name="key"/> for the current pass. Unchanged entries are kept without bumping their
    /// version; new or changed ones bump the per-key version past whatever was last stamped and store a fresh
    /// entry. Returns the entry, its version, and whether it was re-stamped — the retained-subtree marking a
    /// caller reads to know whether to re-record that key.
    /// </summary>
    /// <param name="key">The entry's key.</param>
    /// <param name="hash">The entry's content hash; a previous entry with an equal hash is kept as-is.</param>
    /// <param name="record">Builds the entry for a given version.</param>
    /// <param name="hashOf">Reads an entry's content hash.</param>
    /// <param name="versionOf">Reads an entry's version.</param>
    protected (TEntry Entry, int Version, bool Stamped) Upsert(
        TKey key, long hash,
        System.Func<int, TEntry> record,
        System.Func<TEntry, long> hashOf, System.Func<TEntry, int> versionOf) {
        if (!_inPass)
            throw new System.InvalidOperationException("Upsert must be called inside a reconcile pass.");

        // The key is marked live before the hash check, so an unchanged entry survives the prune
        // as well.
        _ = _seen.Add(key);
        if (_entries.TryGetValue(key, out TEntry entry) && hashOf(entry) == hash)
            return (entry, versionOf(entry), false);

        // The version counts up from the previous entry's version, so a key first seen gets 1 and
        // a changed one goes from 3 to 4.
        int version = (_entries.TryGetValue(key, out TEntry prev) ? versionOf(prev) : 0) + 1;
        TEntry next = record(version);
        _entries[key] = next;
        return (next, version, true);
    }

    /// <summary>Marks <paramref name="key"/> live for the current pass without touching its entry.</summary>
    protected void Keep(TKey key) {
        if (!_inPass)
            throw new System.InvalidOperationException("Keep must be called inside a reconcile pass.");
        _ = _seen.Add(key);
    }

    /// <summary>
    /// A read-gate's single read-through: the entry's layout-stable hash is computed
    /// once and handed in, so a gate never re-derives it. Until the first real reconcile has recorded the
    /// entry there is no verdict — returns <c>null</c>; when the stored hash no longer matches, the entry is
    /// re-stamped under a bumped version. A hit returns the entry, its version, and <c>false</c>.
    /// </summary>
    /// <param name="key">The entry's key.</param>
    /// <param name="hash">The caller's current layout-stable content hash.</param>
    /// <param name="record">Rebuilds the entry for a bumped version.</param>
    /// <param name="hashOf">Reads an entry's content hash.</param>
    /// <param name="versionOf">Reads an entry's version.</param>
    protected (TEntry Entry, int Version, bool Stamped)? Refresh(
        TKey key, long hash,
        System.Func<int, TEntry> record,
        System.Func<TEntry, long> hashOf, System.Func<TEntry, int> versionOf) {
        // An entry absent from the store gives no verdict; this path never creates one.
        if (!_entries.TryGetValue(key, out TEntry entry))
            return null;

        if (hashOf(entry) == hash)
            return (entry, versionOf(entry), false);

        // Refresh works both inside and outside a pass and does not touch _seen, so it never
        // affects what the prune keeps.
        int version = versionOf(entry) + 1;
        TEntry next = record(version);
        _entries[key] = next;
        return (next, version, true);
    }

    /// <summary>
    /// Certifies a seen entry outside a reconcile pass. Between capture passes the seen membership is already
    /// certified, but a calibration sweep discovers an acceptable hidden entry while invalidation is open, so
    /// the compiler backfills it lazily. A certified key re-certifies without restamping; a certified key whose
    /// hash drifted is restamped; an uncertified (hidden meanwhile) or never-seen key returns <c>null</c>,
    /// leaving the caller's conservative miss to fall back.
    /// </summary>
    /// <param name="key">The entry's key.</param>
    /// <param name="hash">The caller's current layout-stable content hash.</param>
    /// <param name="record">Rebuilds the entry for a bumped version.</param>
    /// <param name="hashOf">Reads an entry's content hash.</param>
    /// <param name="versionOf">Reads an entry's version.</param>
    protected (TEntry Entry, int Version, bool Stamped)? Backfill(
        TKey key, long hash,
        System.Func<int, TEntry> record,
        System.Func<TEntry, long> hashOf, System.Func<TEntry, int> versionOf) {
        if (_inPass)
            throw new System.InvalidOperationException("Backfill must be called between reconcile passes, not inside one.");
        // A key the last pass did not see returns null even when _entries still holds it.
        if (!_seen.Contains(key))
            return null;

        if (_entries.TryGetValue(key, out TEntry entry) && hashOf(entry) == hash)
            return (entry, versionOf(entry), false);

        // The version counts up from the previous entry, or starts at 1 if there is none, just as
        // in Upsert.
        int version = (_entries.TryGetValue(key, out TEntry prev) ? versionOf(prev) : 0) + 1;
        TEntry next = record(version);
        _entries[key] = next;
        return (next, version, true);
    }

    /// <summary>Returns whether <paramref name="key"/> has a recorded entry.</summary>
    protected bool TryGet(TKey key, out TEntry entry) {
        return _entries.TryGetValue(key, out entry);
    }

    /// <summary>Drops every entry — a full flush, the wipe the compositor's mark stores take alongside their caches.</summary>
    public void Reset() {
        // Only the entries are cleared; _seen keeps the last pass's keys, so Backfill can still
        // pass its seen check and then write an entry at version 1.
        _entries.Clear();
    }

    private void EndReconcile() {
        // The flag is cleared first, so the store is out of the pass even if pruning throws.
        _inPass = false;
        // Every entry reconciled means there is nothing to prune; skip the prune (once per node per capture).
        if (_seen.Count == _entries.Count && _seen.IsSupersetOf(_entries.Keys))
            return;
        // The buffer is cleared each time, because the walk only ever adds to it.
        _pruneBuf.Clear();
        foreach (TKey key in _entries.Keys)
            if (!_seen.Contains(key))
                _pruneBuf.Add(key);
        foreach (TKey key in _pruneBuf)
            _ = _entries.Remove(key);
    }

    /// <summary>
    /// Closes the reconcile pass on dispose, pruning every entry the pass did not upsert or keep — the store
    /// then holds exactly the current key set.
    /// </summary>
    public readonly struct ReconcilePass : System.IDisposable {
        private readonly ReconcilingStore<TKey, TEntry> _store;

        internal ReconcilePass(ReconcilingStore<TKey, TEntry> store) {
            _store = store;
        }

        /// <summary>Closes the pass and prunes the unseen entries.</summary>
        public void Dispose() {
            // Disposing twice runs EndReconcile twice; the second run finds _seen unchanged and
            // prunes nothing new.
            _store.EndReconcile();
        }
    }
}
