/*
 * Specializes the shared resize command for segment tracks, passing the track resolver, item Id,
 * new length and optional higher spaces straight to the base class. The second constructor takes a
 * track and an item directly and keys the item by its Id.
 */
using Elvoro.Core.CommandCore.Shared;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Composites;

namespace Elvoro.Core.CommandCore.Segment;

public class SegmentResizeCommand<TSegment> : BaseResizeCommand<SegmentTrack<TSegment>, TSegment>
    where TSegment : class, ISegment<TSegment>, IResizable<TSegment>
{
    public SegmentResizeCommand(Func<SegmentTrack<TSegment>> resolveTrack, Guid itemId, int newLength, ISpaceHolder? higherSpaces = null)
        : base(resolveTrack, itemId, newLength, higherSpaces)
    { }

    public SegmentResizeCommand(SegmentTrack<TSegment> track, TSegment item, int newLength, ISpaceHolder? higherSpaces = null)
        : this(() => track, item.Id, newLength, higherSpaces)
    { }
}
