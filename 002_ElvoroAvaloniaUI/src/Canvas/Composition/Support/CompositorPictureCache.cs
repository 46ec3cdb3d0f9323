using SkiaSharp;
using Elvoro.Rendering.Canvas.Composition.Support;

namespace Elvoro.AvaloniaUI.Canvas.Composition.Support;

/// <summary>
/// The recorded picture of each canvas item, keyed by item id and re-recorded only when the
/// item's content hash changes. A full sync runs inside <see cref="BeginBatch"/>: every item synced
/// or kept in the batch stays, every other picture is dropped when the batch ends. Each recording
/// gets a version one above the last, so the compositor can tell a new picture from a resent one.
/// </summary>
internal sealed class CompositorPictureCache : ReconcilingStore<Guid, CompositorPictureCache.Entry>
{
    /// <summary>A cached picture and the version it was stamped with.</summary>
    public readonly record struct Result(SKPicture Picture, int Version);

    /// <summary>One stored recording: the picture, the content hash it was made from, and its version.</summary>
    public sealed record Entry(SKPicture Picture, long Hash, int Version);

    /// <summary>Opens a full-sync batch; disposing it drops the pictures it did not touch.</summary>
    public ReconcilePass BeginBatch() => BeginReconcile();

    /// <summary>
    /// The picture of <paramref name="key"/> for <paramref name="contentHash"/>: the cached one when
    /// the hash is unchanged, else a fresh recording. Only inside a batch.
    /// </summary>
    public Result Sync(Guid key, long contentHash, Func<SKPicture> record)
    {
        var (entry, version, _) = Upsert(key, contentHash,
            stamped => new Entry(record(), contentHash, stamped), HashOf, VersionOf);
        return new Result(entry.Picture, version);
    }

    /// <summary>Keeps <paramref name="key"/>'s picture through the current batch without recording.</summary>
    public new void Keep(Guid key) => base.Keep(key);

    /// <summary>The resident picture of <paramref name="key"/> and its version, or null.</summary>
    public (SKPicture Picture, int Version)? Get(Guid key) =>
        TryGet(key, out var entry) ? (entry.Picture, entry.Version) : null;

    /// <summary>
    /// Re-records one resident picture whose content changed outside a batch (an image finished
    /// decoding). Null when the key has no picture yet.
    /// </summary>
    public Result? RefreshOne(Guid key, long contentHash, Func<SKPicture> record) =>
        Refresh(key, contentHash, stamped => new Entry(record(), contentHash, stamped), HashOf, VersionOf) is { } refreshed
            ? new Result(refreshed.Entry.Picture, refreshed.Version)
            : null;

    /// <summary>
    /// Records a picture the last batch deferred (off-viewport items filled in later). Null when the
    /// last batch did not include the key.
    /// </summary>
    public Result? Backfill(Guid key, long contentHash, Func<SKPicture> record) =>
        Backfill(key, contentHash, stamped => new Entry(record(), contentHash, stamped), HashOf, VersionOf) is { } filled
            ? new Result(filled.Entry.Picture, filled.Version)
            : null;

    private static long HashOf(Entry entry) => entry.Hash;

    private static int VersionOf(Entry entry) => entry.Version;
}
