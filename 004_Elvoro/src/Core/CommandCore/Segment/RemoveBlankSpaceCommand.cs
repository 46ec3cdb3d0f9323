using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.DomainLogic.OrchestratorMutation.Segment;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.Composites;

namespace Elvoro.Core.CommandCore.Segment;

/// <summary>
/// Mirror of AddBlankSpaceCommand: execute removes the range and undo adds it back as blank space.
/// </summary>
public class RemoveBlankSpaceCommand<TSegment> : Command
    where TSegment : class, ISegment<TSegment>
{
    /// <summary>
    /// Resolved on each run so that execute and undo act on the track that is current at that time.
    /// </summary>
    private readonly Func<SegmentTrack<TSegment>> _resolveTrack;
    private readonly HalfOpenRange _spaceRange;

    /// <summary>
    /// Removes a blank space between existing segments; this is not a resize operation.
    /// </summary>
    /// <param name="resolveTrack">Resolves the track at the time of the command's execution</param>
    /// <param name="spaceRange">Half-open [start, end) range of the space to remove</param>
    public RemoveBlankSpaceCommand(Func<SegmentTrack<TSegment>> resolveTrack, HalfOpenRange spaceRange)
    {
        _resolveTrack = resolveTrack;
        _spaceRange = spaceRange;
    }

    /// <summary>
    /// Removes a blank space between existing segments; this is not a resize operation.
    /// </summary>
    /// <param name="track">The track containing the space to remove</param>
    /// <param name="spaceRange">Half-open [start, end) range of the space to remove</param>
    public RemoveBlankSpaceCommand(SegmentTrack<TSegment> track, HalfOpenRange spaceRange)
        : this(() => track, spaceRange)
    { }

    // Overrides

    protected override bool HasWork() => _spaceRange.Length > 0;

    /// <summary>
    /// Same range on a shallow clone of the track; a removal the range cannot support fails inside
    /// the shadow and comes back as a soft fail.
    /// </summary>
    protected override Command CreateShadowCommand()
    {
        var newTrack = _resolveTrack().CloneShallow();
        return new RemoveBlankSpaceCommand<TSegment>(() => newTrack, _spaceRange);
    }

    /// <summary>
    /// An empty range, such as [10, 10), has Length 0, so HasWork stops it before this call.
    /// </summary>
    protected override void DoExecute() =>
        SegmentTrackOrchestrator<TSegment>.RemoveBlankSpace(_resolveTrack(), _spaceRange);

    /// <summary>
    /// Undo puts back blank space only; anything the removal took other than blank space is not
    /// restored by this call.
    /// </summary>
    protected override void DoUndo() =>
        SegmentTrackOrchestrator<TSegment>.AddBlankSpace(_resolveTrack(), _spaceRange);
}
