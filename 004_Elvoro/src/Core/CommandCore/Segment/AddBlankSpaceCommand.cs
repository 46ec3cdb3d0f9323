using Elvoro.Core.DomainLogic.OrchestratorMutation.Segment;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.Composites;

namespace Elvoro.Core.CommandCore.Segment;

/// <summary>
/// Inserts blank space over the given range; undo removes that same range.
/// </summary>
public class AddBlankSpaceCommand<TSegment> : Command
    where TSegment : class, ISegment<TSegment>
{
    /// <summary>
    /// Resolved on each run so that execute and undo act on the track that is current at that time.
    /// </summary>
    private readonly Func<SegmentTrack<TSegment>> _resolveTrack;
    private readonly HalfOpenRange _spaceRange;

    /// <summary>
    /// Inserts a new blank space between existing segments; this is not a resize operation.
    /// </summary>
    /// <param name="resolveTrack">Resolves the track at the time of the command's execution</param>
    /// <param name="spaceRange">Half-open [start, end) range of the space to add</param>
    public AddBlankSpaceCommand(Func<SegmentTrack<TSegment>> resolveTrack, HalfOpenRange spaceRange)
    {
        _resolveTrack = resolveTrack;
        _spaceRange = spaceRange;
    }

    /// <summary>
    /// Inserts a new blank space between existing segments in a specific, known track;
    /// this is not a resize operation.
    /// </summary>
    public AddBlankSpaceCommand(SegmentTrack<TSegment> track, HalfOpenRange spaceRange)
        : this(() => track, spaceRange)
    { }

    // Overrides

    protected override bool HasWork() => _spaceRange.Length > 0;

    /// <summary>
    /// The shadow gets the same range on a shallow clone of the track.
    /// </summary>
    protected override Command CreateShadowCommand()
    {
        var newTrack = _resolveTrack().CloneShallow();
        return new AddBlankSpaceCommand<TSegment>(() => newTrack, _spaceRange);
    }

    /// <summary>
    /// Execute and undo call the orchestrator with the same range, so they mirror each other
    /// exactly.
    /// </summary>
    protected override void DoExecute() =>
        SegmentTrackOrchestrator<TSegment>.AddBlankSpace(_resolveTrack(), _spaceRange);

    protected override void DoUndo() =>
        SegmentTrackOrchestrator<TSegment>.RemoveBlankSpace(_resolveTrack(), _spaceRange);
}
