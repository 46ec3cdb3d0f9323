using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Elvoro.Core.DomainLogic.OrchestratorMutation.Segment;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Composites;

namespace Elvoro.Core.CommandCore.Segment;

/// <summary>
/// Moves an empty range of positions to another index across every given track at once.
/// </summary>
public class ShiftSpacesCommand<TSegment> : Command where TSegment : class, ISegment<TSegment>
{
    // Lambdas called during DoExecute/DoUndo, returning tracks: meant to be concealed from tracks not to be affected, but accessible
    // encapsulate tracks, that is why not IReadOnlyList<SegmentTrack<TSegment>>
    private readonly IReadOnlyList<Func<SegmentTrack<TSegment>>> _resolveTracks;
    private readonly HalfOpenRange _spaceRange;
    private readonly int _toSpaceIndex;
    private readonly ISpaceHolder? _higherSpaces;
    private readonly bool _higherMoves;

    public ShiftSpacesCommand(IReadOnlyList<Func<SegmentTrack<TSegment>>> resolveTracks, HalfOpenRange spaceRange, int toSpaceIndex, ISpaceHolder? higherSpaces = null, bool higherMoves = false)
    {
        _resolveTracks = resolveTracks;
        _spaceRange = spaceRange;
        _toSpaceIndex = toSpaceIndex;
        _higherSpaces = higherSpaces;
        _higherMoves = higherMoves;
    }

    public ShiftSpacesCommand(IReadOnlyList<SegmentTrack<TSegment>> tracks, HalfOpenRange spaceRange, int toSpaceIndex, ISpaceHolder? higherSpaces = null, bool higherMoves = false)
        : this(tracks.Select<SegmentTrack<TSegment>, Func<SegmentTrack<TSegment>>>(t => () => t).ToList(), spaceRange, toSpaceIndex, higherSpaces, higherMoves)
    { }

    /// <summary>
    /// Needs a non-empty range, a target different from its start, and at least one track.
    /// </summary>
    protected override bool HasWork() => _spaceRange.Length > 0 && _toSpaceIndex != _spaceRange.Start && _resolveTracks.Count > 0;

    protected override Command CreateShadowCommand() => 
        new ShiftSpacesCommand<TSegment>(_resolveTracks.Select(r => r().CloneShallow()).ToList(), _spaceRange, _toSpaceIndex, _higherSpaces, _higherMoves);

    protected override void DoExecute() =>
        SegmentTrackOrchestrator<TSegment>.ShiftSpaces(_resolveTracks.Select(r => r()).ToList(), _spaceRange, _toSpaceIndex, _higherSpaces, _higherMoves);

    protected override void DoUndo()
    {
        var tracks = _resolveTracks.Select(r => r()).ToList();
        // Undo shifts the range back from where execute left it, using the same index rule execute
        // applied, and returns it to its original start. Moving back down, the drop index names the
        // last space the range will occupy.
        var doneDropIndex = MoveUtils.GetShiftDropIndex(_spaceRange, _toSpaceIndex);
        var doneSpaceRange = new HalfOpenRange(doneDropIndex, _spaceRange.Length); 
        SegmentTrackOrchestrator<TSegment>.ShiftSpaces(tracks, doneSpaceRange,
            doneDropIndex < _spaceRange.Start ? _spaceRange.End - 1 : _spaceRange.Start, _higherSpaces, _higherMoves);
    }
}
