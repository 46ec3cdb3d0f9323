using System.Linq;
using System.Runtime.CompilerServices;
using AvaloniaEdit.Document;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Core.Ids;
using Elvoro.Core.Text;

namespace Elvoro.AvaloniaUI.Text.Editor;

/// <summary>
/// The blessed wiring of one <see cref="SpanSet"/> to one <see cref="TextDocument"/>: track
/// provider registry, the first-party Changed handler that keeps the set updated, the cached
/// anchor readout, the death-list accumulate/consume lifecycle, and the programmatic-mutation
/// eligibility rule.
///
/// The load-bearing idiom is cache-the-readout-and-invalidate-on-change plus per-track accumulation
/// of the died lists. DO NOT "refresh" the readout from ReadForCommit — the frame edit bar's
/// on-kind-switch capture deliberately reads whatever readout is currently cached, whether that was
/// cached from user typing or from a model-refresh Set. Forcing a fresh read at that point would
/// silently overwrite the very staleness condition the frame's capture logic exists to handle.
///
/// This class is deliberately not co-located with the text domain's <c>SpanSet.cs</c> — wiring
/// lives here next to the editor, exactly like <see cref="SpanRenderer"/>.
/// </summary>
public sealed class SpanDocument
{
    private readonly TextDocument _document;
    private readonly SpanDocumentPlaybackTarget _playbackTarget;
    private CommitReadout? _cachedReadout;
    private bool _detached;
    private readonly Dictionary<SpanTrackKind, SpanTrackBinding> _bindings = new();
    private readonly List<Guid> _pendingDiedAnnotationIds = new();
    private readonly List<Guid> _pendingDiedCommentIds = new();
    private readonly List<Guid> _pendingDiedFormatIds = new();
    private readonly SpanSet _spanSet = new();
    private readonly Dictionary<Guid, SpanTrackKind> _trackById = new();

    /// <summary>
    /// Document history replay does not roll back span state automatically. Each distinct document
    /// therefore keeps one playback target shared by every span document wired to it, and every
    /// first-party mutation that changes the spans records its before and after span snapshots on the
    /// document's undo stack.
    /// </summary>
    private static readonly ConditionalWeakTable<TextDocument, SpanDocumentPlaybackTarget> PlaybackTargets = new();

    /// <param name="document">The document this set wires to. One set per document, attached once.</param>
    public SpanDocument(TextDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
        // Every span document wired to the same text document shares one playback target; the most
        // recently attached one records span history, and replays restore all of them.
        _playbackTarget = PlaybackTargets.GetValue(document, _ => new SpanDocumentPlaybackTarget());
        // Attaching after the lookup makes this instance the recorder, since the recorder is the
        // most recently attached entry.
        _playbackTarget.Attach(this);
        _document.Changed += OnDocumentChanged;
    }

    /// <summary>
    /// Registers one track provider — the absence of a chip for a track is meaningful, not an
    /// error (comments have no chip, ever). Each track is registered at most once, at domain-load
    /// time, for the lifetime of the one set built for this document.
    /// </summary>
    /// <param name="track">The track being registered.</param>
    /// <param name="domainRead">
    /// A provider of the track's domain-side spans as <see cref="LiveSpan"/>s, reconstructed from
    /// the domain's own endpoints (an annotation's iv, a format's start + length) rather than
    /// carried by the domain itself.
    /// </param>
    /// <param name="domainHasId">
    /// Whether the domain still holds an object with the given id on this track.
    /// </param>
    public void RegisterTrack(SpanTrackKind track, Func<IReadOnlyList<LiveSpan>> domainRead, Func<Guid, bool> domainHasId)
    {
        ArgumentNullException.ThrowIfNull(domainRead);
        ArgumentNullException.ThrowIfNull(domainHasId);
        // A second registration of the same track silently replaces the earlier binding.
        _bindings[track] = new SpanTrackBinding(domainRead, domainHasId);
    }

    /// <summary>The tracks with a registered domain binding (internal for siblings such as the encoding floor and the annotation collapse).</summary>
    internal IReadOnlySet<SpanTrackKind> RegisteredTracks => _bindings.Keys.ToHashSet();

    /// <summary>
    /// For rehydration after a document load or a provider rebuild: the explicit whole resync.
    /// Populates the set from every registered track's provider, populates the per-track reverse
    /// map, and clears the death lists.
    /// </summary>
    public void RebuildFromDomain()
    {
        List<LiveSpan> all = new();
        foreach (var binding in _bindings.Values)
        {
            // Spans are gathered across all tracks before replacing the set, so one track's ids
            // never briefly sit alone in it.
            all.AddRange(binding.Read());
        }
        _spanSet.ReplaceAll(all);

        _trackById.Clear();
        foreach (var span in all)
        {
            // A duplicate id across providers keeps the track of the last provider read.
            _trackById[span.Id] = span.Track;
        }

        // A rebuild takes the domain as truth, so deaths accumulated against the old state are
        // discarded rather than reported.
        _pendingDiedAnnotationIds.Clear();
        _pendingDiedFormatIds.Clear();
        _pendingDiedCommentIds.Clear();
        _cachedReadout = null;
    }

    /// <summary>Live spans of one track (for a consumer's full-rebuild refresh).</summary>
    public IReadOnlyList<LiveSpan> LiveOf(SpanTrackKind track) => _spanSet.LiveOf(track);

    /// <summary>
    /// Removes any live span of the given track whose domain object the domain no longer holds,
    /// without reporting it as died. Cheap when nothing changed. Returns <c>true</c> if anything
    /// was removed.
    /// </summary>
    public bool RemoveExternallyDeleted(SpanTrackKind track)
    {
        if (!_bindings.TryGetValue(track, out var binding))
        {
            return false;
        }

        bool removedAny = false;
        // The loop removes from the set while enumerating LiveOf, so it depends on LiveOf
        // returning a list separate from the set's storage.
        foreach (var span in _spanSet.LiveOf(track))
        {
            if (!binding.DomainHasId(span.Id))
            {
                _spanSet.Remove(span.Id);
                _trackById.Remove(span.Id);
                // An externally deleted object has already left the domain, so it is taken off the
                // death list as well as out of the set, not reported again.
                RemovePendingDied(track, span.Id);
                removedAny = true;
            }
        }

        if (removedAny)
        {
            _cachedReadout = null;
        }
        return removedAny;
    }

    /// <summary>
    /// The live span with the given id, or <c>null</c> if gone. A convenience for the frame layer
    /// (anchor repair, death checks).
    /// </summary>
    public LiveSpan? TryGet(Guid id) => _spanSet.TryGet(id);

    /// <summary>Detaches the Changed handler. Idempotent.</summary>
    public void Detach()
    {
        // The guard keeps a repeated Detach from unsubscribing twice or detaching from the
        // playback target twice.
        if (_detached)
        {
            return;
        }
        _detached = true;
        _document.Changed -= OnDocumentChanged;
        // Detaching from the playback target can hand the recorder role to the span document
        // attached before this one.
        _playbackTarget.Detach(this);
    }

    /// <summary>
    /// Raised after a recorded span snapshot has been restored into this set, so a frame layer can
    /// rebuild its model and chips from the restored state.
    /// </summary>
    public event Action? Restored;

    private void OnDocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        // An event that moves no offsets leaves every span where it is, so neither the readout nor
        // the undo stack is touched.
        if (e.OffsetChangeMap.Count == 0)
        {
            return;
        }

        // A document-history execution restores spans through the recorded snapshot operations, so
        // the text changes it replays are not fed through the first-party mutation path.
        // AcceptChanges is false exactly while the undo stack replays an undo or redo.
        if (!_document.UndoStack.AcceptChanges)
        {
            return;
        }

        // Only the recorder applies and records edits; the other span documents of the same text
        // document are synchronized from it.
        if (!_playbackTarget.IsRecorder(this))
        {
            return;
        }

        // The before snapshot must be taken ahead of absorption resolution and the offset map,
        // which both mutate the set.
        var before = _spanSet.Capture();
        // The whole edit always deletes the edges it removes for absorption, while the per-chunk
        // changes below take that from each map entry.
        var domainChange = new DocumentChange(e.Offset, e.RemovalLength, e.InsertionLength, RemovalDeletesEdges: true);

        // The absorption cases are resolved against the removed text of the whole edit before the
        // offset changes are applied.
        var motionCaseDied = _spanSet.ResolvePlainAbsorptionAtEdit(_document.Text, e.RemovedText.Text, domainChange);
        foreach (var id in motionCaseDied)
        {
            // An id already missing from the reverse map has been reported or was never tracked,
            // so it is not added to a death list twice.
            if (_trackById.Remove(id, out var track))
            {
                AddPendingDied(track, id);
            }
        }

        // A single Changed event may carry one OffsetChangeMap entry per chunk. Entries apply
        // sequentially and each one's output positions are the next one's input positions, so the
        // loop applies each entry as-is.
        foreach (var mapEntry in e.OffsetChangeMap)
        {
            var change = new DocumentChange(
                mapEntry.Offset,
                mapEntry.RemovalLength,
                mapEntry.InsertionLength,
                RemovalDeletesEdges: !mapEntry.RemovalNeverCausesAnchorDeletion);
            var died = _spanSet.Apply(change);
            foreach (var id in died)
            {
                if (_trackById.Remove(id, out var track))
                {
                    AddPendingDied(track, id);
                }
            }
        }

        // The readout is invalidated even when the snapshots turn out equal, since a death list
        // may still have grown.
        _cachedReadout = null;
        var after = _spanSet.Capture();
        // An edit that leaves every span unchanged, such as typing outside all ranges, pushes no
        // span operation onto the undo stack.
        if (!SnapshotsEqual(before, after))
        {
            // Recording the tracks registered now lets a later restore leave spans of tracks
            // registered afterwards untouched.
            var recordedTracks = RegisteredTracks;
            var recorded = new RecordedSpanSnapshot(before, recordedTracks);
            var afterRecorded = new RecordedSpanSnapshot(after, recordedTracks);
            // Synchronize every other span document of the same text document to the state this
            // edit reached before recording the operation.
            _playbackTarget.SynchronizeFromRecorder(this, afterRecorded);
            // The span operation is pushed after the text change that caused it, so undo reverts
            // the spans first and then the text.
            _document.UndoStack.Push(new SpanSnapshotUndoOperation(_playbackTarget, recorded, afterRecorded));
        }
    }

    private void AddPendingDied(SpanTrackKind track, Guid id)
    {
        switch (track)
        {
            case SpanTrackKind.Annotation:
                if (!_pendingDiedAnnotationIds.Contains(id))
                {
                    _pendingDiedAnnotationIds.Add(id);
                }
                break;
            // Both format tracks share one death list because the readout reports them as one
            // FormatSpanId list.
            case SpanTrackKind.InlineFormat:
            case SpanTrackKind.ParagraphFormat:
                if (!_pendingDiedFormatIds.Contains(id))
                {
                    _pendingDiedFormatIds.Add(id);
                }
                break;
            case SpanTrackKind.Comment:
                if (!_pendingDiedCommentIds.Contains(id))
                {
                    _pendingDiedCommentIds.Add(id);
                }
                break;
        }
    }

    private void RemovePendingDied(SpanTrackKind track, Guid id)
    {
        switch (track)
        {
            case SpanTrackKind.Annotation:
                _pendingDiedAnnotationIds.Remove(id);
                break;
            case SpanTrackKind.InlineFormat:
            case SpanTrackKind.ParagraphFormat:
                _pendingDiedFormatIds.Remove(id);
                break;
            case SpanTrackKind.Comment:
                _pendingDiedCommentIds.Remove(id);
                break;
        }
    }

    private static bool SnapshotsEqual(SpanSetSnapshot a, SpanSetSnapshot b)
    {
        // Comparison is by id order, so two snapshots holding the same spans in a different order
        // count as equal.
        if (a.Spans.Count != b.Spans.Count) return false;
        return a.Spans.OrderBy(span => span.Id).SequenceEqual(b.Spans.OrderBy(span => span.Id));
    }

    internal void RestoreSnapshot(RecordedSpanSnapshot recorded)
    {
        ArgumentNullException.ThrowIfNull(recorded);

        // The recorded snapshot covers only the tracks registered when it was taken. Restore those,
        // while preserving this document's live spans of any other track.
        var unrelatedLive = _spanSet.Live
            .Where(span => !recorded.RecordedTracks.Contains(span.Track))
            .ToList();
        // With no spans of unrecorded tracks, the recorded span list is passed through without
        // copying.
        var spansToRestore = unrelatedLive.Count == 0
            ? recorded.Snapshot.Spans
            : recorded.Snapshot.Spans.Concat(unrelatedLive).ToArray();
        // Ids are unique across the snapshot and the preserved live spans, since ToDictionary
        // throws on a duplicate key.
        var trackByRestoredId = spansToRestore.ToDictionary(span => span.Id, span => span.Track);
        var trackedBeforeRestore = new HashSet<Guid>(_trackById.Keys);

        // The predicate lets the set decide, per restored id, whether its domain object still
        // exists; an id whose track has no binding counts as absent.
        _spanSet.Restore(new SpanSetSnapshot(spansToRestore), id =>
            trackByRestoredId.TryGetValue(id, out var track) &&
            _bindings.TryGetValue(track, out var binding) &&
            binding.DomainHasId(id));

        var restoredLive = _spanSet.Live;
        var restoredLiveIds = new HashSet<Guid>(restoredLive.Select(span => span.Id));

        // Spans that were tracked before the restore but are no longer live afterwards are reported
        // through the same death lists as an ordinary edit; spans that come back live are taken off
        // the death lists again.
        foreach (var id in trackedBeforeRestore)
        {
            if (!restoredLiveIds.Contains(id) && _trackById.Remove(id, out var track))
            {
                AddPendingDied(track, id);
            }
        }

        foreach (var span in restoredLive)
        {
            _trackById[span.Id] = span.Track;
            // Only spans that were not tracked before the restore can have been on a death list,
            // so only those are taken back off it.
            if (!trackedBeforeRestore.Contains(span.Id))
            {
                RemovePendingDied(span.Track, span.Id);
            }
        }

        _cachedReadout = null;
        Restored?.Invoke();
    }

    /// <summary>
    /// The cached anchor readout. Recomputed only when the cache was invalidated by a first-party
    /// mutation since the last read. Deliberately snapshot-in-time — the frame edit bar's
    /// on-kind-switch capture relies on reading whatever is currently cached, not on a forced fresh
    /// read here.
    /// </summary>
    public CommitReadout ReadForCommit()
    {
        if (_cachedReadout is not null)
        {
            return _cachedReadout;
        }

        var text = _document.Text;

        // Paragraph-sized format runs are snapped to their paragraphs; runs that die in the process
        // are reported on the format death list.
        foreach (var dyingBigRunId in _spanSet.SnapParagraphRunsToParagraph(text))
        {
            // A snapped run can also die in a later edit; the Contains check keeps it from being
            // listed twice.
            _trackById.Remove(dyingBigRunId);
            if (!_pendingDiedFormatIds.Contains(dyingBigRunId))
            {
                _pendingDiedFormatIds.Add(dyingBigRunId);
            }
        }

        // A span that has already collapsed to length 0 can never grow again, so it is purged here
        // through the same death list as a span that died during an edit.
        PurgeAlreadyCollapsedLinkStyleSpans(SpanTrackKind.Annotation, _pendingDiedAnnotationIds);
        // ParagraphFormat is not purged here; only the inline format track gets the zero-length purge.
        PurgeAlreadyCollapsedLinkStyleSpans(SpanTrackKind.InlineFormat, _pendingDiedFormatIds);
        PurgeAlreadyCollapsedLinkStyleSpans(SpanTrackKind.Comment, _pendingDiedCommentIds);

        // Divergence-healing pass at commit time only: any residual wrong position is healed before
        // the anchor readout is taken. Per-edit Apply() deliberately never runs this check.
        var residualDivergenceOffsets = _spanSet.Validate(text);
        // Heal runs only when Validate reports divergent offsets, so a clean set is not rewritten
        // on every commit.
        if (residualDivergenceOffsets.Count > 0)
        {
            _spanSet.Heal(text);
        }

        var annotations = _spanSet.LiveOf(SpanTrackKind.Annotation)
            .Select(s => new TextAnnotationAnchor(new AnnotationId(s.Id), s.Start, s.Length))
            .ToList();
        var formatSpans = _spanSet.LiveOf(SpanTrackKind.InlineFormat)
            .Concat(_spanSet.LiveOf(SpanTrackKind.ParagraphFormat))
            .Select(s => new FormatSpanAnchor(new FormatSpanId(s.Id), s.Start, Math.Max(0, s.Length)))
            .ToList();
        var draftComments = _spanSet.LiveOf(SpanTrackKind.Comment)
            .Select(s => new DraftCommentAnchor(new DraftCommentId(s.Id), s.Start, s.Length))
            .ToList();

        // The death lists are copied into the readout and not cleared, so every readout until the
        // next rebuild reports the same deaths again.
        var readout = new CommitReadout(
            annotations,
            formatSpans,
            draftComments,
            _pendingDiedAnnotationIds.Select(id => new AnnotationId(id)).ToList(),
            _pendingDiedFormatIds.Select(id => new FormatSpanId(id)).ToList(),
            _pendingDiedCommentIds.Select(id => new DraftCommentId(id)).ToList());

        // Because snapping, purging and healing also happen on this path, the cache is set only
        // after they finish; they mutate the set without pushing an undo operation.
        _cachedReadout = readout;
        return readout;
    }

    /// <summary>
    /// The explicit escape: pushes an undo operation that runs the caller's own domain undo and
    /// redo instead of a span snapshot restore.
    /// </summary>
    public void ApplyExplicit(Action domainUndo, Action domainRedo)
    {
        ArgumentNullException.ThrowIfNull(domainUndo);
        ArgumentNullException.ThrowIfNull(domainRedo);
        // This entry carries no snapshots, so undoing it restores no span state and raises no
        // Restored event.
        _document.UndoStack.Push(new SpanSnapshotUndoOperation(domainUndo, domainRedo));
    }

    /// <summary>
    /// Spans of the given track that are still live in the set with length 0 are removed and placed
    /// into the given death list, so the commit readout reports them for domain removal.
    /// </summary>
    private void PurgeAlreadyCollapsedLinkStyleSpans(SpanTrackKind track, List<Guid> diedBucket)
    {
        foreach (var span in _spanSet.LiveOf(track))
        {
            if (span.Length <= 0)
            {
                _spanSet.Remove(span.Id);
                _trackById.Remove(span.Id);
                diedBucket.Add(span.Id);
            }
        }
    }
}

/// <summary>
/// The span documents attached to one text document. The most recently attached one is the recorder;
/// recorded span snapshots are restored into every attached span document.
/// </summary>
internal sealed class SpanDocumentPlaybackTarget
{
    private readonly List<SpanDocument> _attached = new();

    internal void Attach(SpanDocument document)
    {
        if (!_attached.Contains(document))
        {
            _attached.Add(document);
        }
    }

    internal void Detach(SpanDocument document) => _attached.Remove(document);

    /// <summary>
    /// The recorder is the last entry of the list; when it detaches, the previous attachment
    /// becomes the recorder again.
    /// </summary>
    internal bool IsRecorder(SpanDocument document) => _attached.Count > 0 && _attached[^1] == document;

    internal void SynchronizeFromRecorder(SpanDocument recorder, RecordedSpanSnapshot snapshot)
    {
        // The list is copied because a restore raises Restored, and a handler could attach or
        // detach span documents during the loop.
        foreach (var target in _attached.ToArray())
        {
            // The recorder already holds the after state, so restoring into it again would only
            // repeat work and raise Restored for it.
            if (target != recorder)
            {
                target.RestoreSnapshot(snapshot);
            }
        }
    }

    internal void Restore(RecordedSpanSnapshot snapshot)
    {
        foreach (var target in _attached.ToArray())
        {
            target.RestoreSnapshot(snapshot);
        }
    }
}

/// <summary>
/// A span snapshot paired with the tracks it was recorded for.
/// </summary>
internal sealed record RecordedSpanSnapshot(SpanSetSnapshot Snapshot, IReadOnlySet<SpanTrackKind> RecordedTracks);

/// <summary>
/// Undo stack entry for span state: either restores the recorded before/after span snapshots through
/// the playback target, or runs caller-supplied domain undo and redo actions.
/// </summary>
internal sealed class SpanSnapshotUndoOperation : IUndoableOperation
{
    private readonly Action? _domainRedo;
    private readonly Action? _domainUndo;
    private readonly RecordedSpanSnapshot? _after;
    private readonly RecordedSpanSnapshot? _before;
    private readonly SpanDocumentPlaybackTarget? _playbackTarget;

    public SpanSnapshotUndoOperation(SpanDocumentPlaybackTarget playbackTarget, RecordedSpanSnapshot before, RecordedSpanSnapshot after)
    {
        _playbackTarget = playbackTarget;
        _before = before;
        _after = after;
    }

    public SpanSnapshotUndoOperation(Action domainUndo, Action domainRedo)
    {
        _domainUndo = domainUndo;
        _domainRedo = domainRedo;
    }

    public void Undo()
    {
        if (_domainUndo is not null)
        {
            _domainUndo();
            return;
        }
        // Only the snapshot constructor leaves the domain actions null, so the playback target and
        // before snapshot are set on this path.
        _playbackTarget!.Restore(_before!);
    }

    public void Redo()
    {
        if (_domainRedo is not null)
        {
            _domainRedo();
            return;
        }
        // Undo and redo restore into every attached span document, the recorder included.
        _playbackTarget!.Restore(_after!);
    }
}
