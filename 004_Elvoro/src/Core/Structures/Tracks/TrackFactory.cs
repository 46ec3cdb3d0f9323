using Elvoro.Core.Structures.Policies.MoveTrackPolicy;
using Elvoro.Core.Structures.Policies.ResizeItemsPolicy;
using Elvoro.Core.Structures.Policies.ResizeTrackPolicy;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Composites;

namespace Elvoro.Core.Structures.Tracks;

/// <summary>
/// Factories pick three optional policies per track: item resize, track move and extent. A null
/// policy slot leaves that capability off for the built track.
/// </summary>
public static class TrackFactory
{
    #region Identity-Based Stack Factories

    /// <summary>
    /// Creates an unbounded, non-resizable identity track.
    /// </summary>
    public static IdentityTrack<TItem> NewIdentityStack<TItem>() where TItem : class, IUnique
    {
        var storePol = new UnboundedExtentTrackPolicy<IdentityTrack<TItem>, TItem>();
        
        // Both resize-item and move policies are null, so items keep their length and the track
        // start stays put. The unbounded extent policy rejects every track resize.
        return new IdentityTrack<TItem>(null, null, storePol);
    }

    /// <summary>
    /// Creates an unbounded, non-resizable identity track pre-populated with items.
    /// </summary>
    public static IdentityTrack<TItem> NewIdentityStack<TItem>(List<TItem> initialItems) where TItem : class, IUnique
    {
        var track = NewIdentityStack<TItem>();

        // An empty list skips AddRange entirely, so the fresh track is returned untouched.
        if (initialItems.Count > 0)
        {
            track.AddRange(initialItems);   // no overlap among new items to check
        }

        return track;
    }

    /// <summary>
    /// Creates an unbounded identity track whose items can be resized.
    /// </summary>
    public static IdentityTrack<TItem> NewIdentityResize<TItem>()
        where TItem : class, IUnique, IResizable<TItem>
    {
        // The base item policy checks only the item's own length rules and unique-storage
        // membership. It has no span or segment overlap checks, since identity items carry no
        // position.
        BaseResizableItemPolicy<IdentityTrack<TItem>, TItem> izPol = new BaseResizableItemPolicy<IdentityTrack<TItem>, TItem>();   // no overlap checking for identity
        UnboundedExtentTrackPolicy<IdentityTrack<TItem>, TItem> storePol = new UnboundedExtentTrackPolicy<IdentityTrack<TItem>, TItem>();
        
        return new IdentityTrack<TItem>(izPol, null, storePol);
    }

    #endregion

    #region Span-Based Stack Factories

    /// <summary>
    /// Creates a resizable span stack with a fixed initial extent.
    /// No movement allowed — use segment/all-allowed factories for movable spans.
    /// </summary>
    public static SpanTrack<TItem> NewResizableSpanStack<TItem>(int initExtent, int spaceLength) 
        where TItem : class, ISpan, IResizable<TItem>
    {
        // The first argument enables later extent resizes. initExtent must be >= 0 or the base
        // policy constructor throws.
        ExtentSpanTrackPolicy<TItem> storePol = new ExtentSpanTrackPolicy<TItem>(true, initExtent); // resizeable and fixed initial extent
        ResizableSpanPolicy<TItem> izPol = new ResizableSpanPolicy<TItem>();

        // The null move policy means this span track's start can never be moved.
        return new SpanTrack<TItem>(spaceLength, izPol, null, storePol);
    }

    #endregion

    #region Segment-Based Stack Factories

    /// <summary>
    /// Creates an unbounded segment stack whose segments can neither be resized nor moved.
    /// </summary>
    public static SegmentTrack<TItem> NewSeg<TItem>(int spaceLength) 
        where TItem : class, ISegment<TItem>
    {
        var storePol = new UnboundedExtentTrackPolicy<SegmentTrack<TItem>, TItem>();
        
        // With no resize or move policy and an unbounded extent, the track's shape and its items'
        // lengths stay fixed after creation.
        return new SegmentTrack<TItem>(spaceLength, null, null, storePol);
    }

    /// <summary>
    /// Creates an unbounded segment stack pre-populated with items.
    /// Segments can grow or shrink.
    /// </summary>
    public static SegmentTrack<TItem> NewSegResize<TItem>(int spaceLength, List<TItem> initialItems) 
        where TItem : class, ISegment<TItem>, IResizable<TItem>
    {
        var storePol = new UnboundedExtentTrackPolicy<SegmentTrack<TItem>, TItem>();
        var izPol = new ResizableSegmentPolicy<TItem>();
        
        var track = new SegmentTrack<TItem>(spaceLength, izPol, null, storePol);
        // AddRange runs after the resize policy is attached, so the initial items go in under the
        // same track the caller gets back. It is called even for an empty list.
        track.AddRange(initialItems);

        return track;
    }
    public static SegmentTrack<TItem> NewSegResize<TItem>(int spaceLength) 
        where TItem : class, ISegment<TItem>, IResizable<TItem>
    {
        // A fresh empty list is passed in, so no caller state is shared with the new track.
        return NewSegResize(spaceLength, new List<TItem>());
    }

    /// <summary>
    /// Creates a bounded, resizable segment stack with zero start and the given initial extent.
    /// Bounds are enforced — no items outside [start, extent). Segments can grow or shrink.
    /// </summary>
    public static SegmentTrack<TItem> NewBoundedSegResize<TItem>(int spaceLength, int initExtent) 
        where TItem : class, ISegment<TItem>, IResizable<TItem>
    {
        // Later extent changes must stay at or above the last segment's end and be a multiple of
        // spaceLength. initExtent itself is not checked against spaceLength here.
        ExtentSegmentTrackPolicy<TItem> storePol = new ExtentSegmentTrackPolicy<TItem>(true, initExtent); // resizeable and fixed initial extent
        ResizableSegmentPolicy<TItem> izPol = new ResizableSegmentPolicy<TItem>();

        return new SegmentTrack<TItem>(spaceLength, izPol, null, storePol);
    }

    /// <summary>
    /// Creates a fully dynamic track: start and extent are both mutable, items can be added,
    /// removed and resized.
    /// </summary>
    public static SegmentTrack<TItem> NewAllModifySeg<TItem>(int spaceLength, int initExtent, int initStart, List<TItem> initialItems) 
        where TItem : class, ISegment<TItem>, IResizable<TItem>
    {
        ExtentSegmentTrackPolicy<TItem> storePol = new ExtentSegmentTrackPolicy<TItem>(true, initExtent); // resizeable and fixed initial extent
        // initStart must be >= 0 or the move policy constructor throws. Passing true lets
        // CanMoveTrack accept any non-negative start.
        BasePositionableTrackPolicy<SegmentTrack<TItem>, TItem> movePol = new (true, initStart);
        ResizableSegmentPolicy<TItem> izPol = new ResizableSegmentPolicy<TItem>();
        
        SegmentTrack<TItem> newTrack = new SegmentTrack<TItem>(spaceLength, izPol, movePol, storePol);
        // Items are added only after all three policies are wired into the track.
        newTrack.AddRange(initialItems);
        
        return newTrack;
    }
    public static SegmentTrack<TItem> NewAllModifySeg<TItem>(int spaceLength, int initExtent, int initStart) 
        where TItem : class, ISegment<TItem>, IResizable<TItem>
    {
        return NewAllModifySeg(spaceLength, initExtent, initStart, new List<TItem>());
    }
    
    /// <summary>
    /// Creates an unbounded, resizable span stack with no movement.
    /// Extent is not enforced after creation — spans can be added/removed freely.
    /// </summary>
    public static SpanTrack<TItem> NewUnboundedResizableSpan<TItem>(int spaceLength) 
        where TItem : class, ISpan, IResizable<TItem>
    {
        // The unbounded policy reports int.MaxValue as its initial extent and rejects every track
        // resize. That holds even though items on the track can be resized.
        UnboundedExtentTrackPolicy<SpanTrack<TItem>, TItem> storePol = new UnboundedExtentTrackPolicy<SpanTrack<TItem>, TItem>();
        ResizableSpanPolicy<TItem> izPol = new ResizableSpanPolicy<TItem>();

        return new SpanTrack<TItem>(spaceLength, izPol, null, storePol);
    }

    #endregion
}
