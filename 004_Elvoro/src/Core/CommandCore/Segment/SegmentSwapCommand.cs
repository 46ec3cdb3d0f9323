/*
 * Swaps two segments, found by Id, inside one track or across two tracks, and swaps them back on
 * undo. Tracks are resolved through delegates on each call. Two tracks count as one when their Ids
 * match, and that picks the single-track or two-track orchestrator overload. Undo relies on the
 * swap having left segment B on track A and segment A on track B.
 */
using Elvoro.Core.DomainLogic.OrchestratorMutation.Segment;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Composites;

namespace Elvoro.Core.CommandCore.Segment;

public class SegmentSwapCommand<TSegment> : Command where TSegment : class, ISegment<TSegment>
{
    private readonly Func<SegmentTrack<TSegment>> _resolveTrackA;
    private readonly Func<SegmentTrack<TSegment>> _resolveTrackB;
    private readonly Guid _segmentAId;
    private readonly Guid _segmentBId;
    private readonly ISpaceHolder? _higherSpaces;

    public SegmentSwapCommand(Func<SegmentTrack<TSegment>> resolveTrackA,
        Func<SegmentTrack<TSegment>> resolveTrackB,
        Guid segmentAId, Guid segmentBId,
        ISpaceHolder? higherSpaces)
    {
        _resolveTrackA = resolveTrackA;
        _resolveTrackB = resolveTrackB;
        _segmentAId = segmentAId;
        _segmentBId = segmentBId;
        _higherSpaces = higherSpaces;
    }

    public SegmentSwapCommand(SegmentTrack<TSegment> trackA, SegmentTrack<TSegment> trackB,
        TSegment segmentA, TSegment segmentB, ISpaceHolder? higherSpaces)
        : this(() => trackA, () => trackB, segmentA.Id, segmentB.Id, higherSpaces)
    { }

    public SegmentSwapCommand(SegmentTrack<TSegment> track,
        TSegment segmentA, TSegment segmentB, ISpaceHolder? higherSpaces)
        : this(() => track, () => track, segmentA.Id, segmentB.Id, higherSpaces)
    { }

    public SegmentSwapCommand(Func<SegmentTrack<TSegment>> resolveTrack,
        Guid segmentAId, Guid segmentBId, ISpaceHolder? higherSpaces)
        : this(resolveTrack, resolveTrack, segmentAId, segmentBId, higherSpaces)
    { }

    protected override Command CreateShadowCommand()
    {
        var trackAClone = _resolveTrackA().CloneShallow();
        // Matching Ids make both shadow delegates return one clone, so the shadow still takes the
        // single-track path.
        var trackBClone = _resolveTrackA().Id == _resolveTrackB().Id
            ? trackAClone
            : _resolveTrackB().CloneShallow();
        return new SegmentSwapCommand<TSegment>(() => trackAClone, () => trackBClone, _segmentAId, _segmentBId, _higherSpaces);
    }

    /// <summary>
    /// Swapping a segment with itself counts as no work.
    /// </summary>
    protected override bool HasWork() => _segmentAId != _segmentBId;

    protected override void ValidateResolution()
    {
        var trackA = _resolveTrackA();
        var trackB = _resolveTrackB();
        trackA.GetById(_segmentAId); // resolve hard if missing
        trackB.GetById(_segmentBId); // resolve hard if missing
    }

    protected override void DoExecute()
    {
        var trackA = _resolveTrackA();
        var trackB = _resolveTrackB();
        var segmentA = trackA.GetById(_segmentAId);
        var segmentB = trackB.GetById(_segmentBId);

        if (trackA.Id == trackB.Id)
            SegmentTrackOrchestrator<TSegment>.SwapSegments(trackA, segmentA, segmentB, _higherSpaces);
        else
            SegmentTrackOrchestrator<TSegment>.SwapSegments(trackA, trackB, segmentA, segmentB, _higherSpaces);
    }

    protected override void DoUndo()
    {
        var trackA = _resolveTrackA();
        var trackB = _resolveTrackB();

        // After execute, track A holds segment B and track B holds segment A. If either is no
        // longer there, undo does nothing.
        if (!trackA.Contains(_segmentBId) || !trackB.Contains(_segmentAId)) return;
        // The local names are reversed here. segmentA holds the segment with _segmentBId, now on
        // track A, and segmentB holds the one with _segmentAId, so the same swap call returns each
        // segment to its first track.
        var segmentA = trackA.GetById(_segmentBId);
        var segmentB = trackB.GetById(_segmentAId);

        if (trackA.Id == trackB.Id)
            SegmentTrackOrchestrator<TSegment>.SwapSegments(trackA, segmentA, segmentB, _higherSpaces);
        else
            SegmentTrackOrchestrator<TSegment>.SwapSegments(trackA, trackB, segmentA, segmentB, _higherSpaces);
    }
}
