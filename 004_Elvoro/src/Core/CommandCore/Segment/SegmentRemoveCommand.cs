/*
 * Removes segments, found by Id, from one track. Undo adds back either the items from an optional
 * resolver or the segments captured before execute.
 */
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Composites;

namespace Elvoro.Core.CommandCore.Segment;

public class SegmentRemoveCommand<TSegment> : Command where TSegment : class, ISegment<TSegment>
{
    private readonly Func<SegmentTrack<TSegment>> _resolveTrack;
    private readonly IReadOnlyList<Guid> _segmentIds;
    private readonly Func<IReadOnlyList<TSegment>>? _resolveReAddItems;

    public SegmentRemoveCommand(
        Func<SegmentTrack<TSegment>> resolveTrack,
        IReadOnlyList<Guid> segmentIds,
        Func<IReadOnlyList<TSegment>>? resolveReAddItems = null)
    {
        _resolveTrack = resolveTrack;
        _segmentIds = segmentIds;
        _resolveReAddItems = resolveReAddItems;
    }

    public SegmentRemoveCommand(SegmentTrack<TSegment> track, IReadOnlyList<TSegment> items)
        : this(() => track, items.Select(i => i.Id).ToList())
    { }

    /// <summary>
    /// Captured by ValidateResolution before removal; null until that has run, so RemovedItems is
    /// null too.
    /// </summary>
    IReadOnlyList<TSegment> _removedSegments;

    public IReadOnlyList<TSegment> RemovedItems => _removedSegments;

    protected override bool HasWork() => _segmentIds.Count > 0;

    protected override Command CreateShadowCommand()
    {
        // The shadow targets a shallow clone of the track and carries over the segment Ids.
        var newTrack = _resolveTrack().CloneShallow();
        return new SegmentRemoveCommand<TSegment>(() => newTrack, _segmentIds);
    }

    protected override void ValidateResolution()
    {
        _removedSegments = _resolveTrack().GetItems(_segmentIds);
    }

    protected override void DoExecute()
    {
        var track = _resolveTrack();
        var items = track.GetItems(_segmentIds);
        track.RemoveRange(items);
    }

    protected override void DoUndo()
    {
        var track = _resolveTrack();
        // A supplied resolver's items take precedence over the captured segments, and the re-add
        // passes no higher spaces.
        track.AddRange(_resolveReAddItems?.Invoke() ?? _removedSegments);
    }
}
