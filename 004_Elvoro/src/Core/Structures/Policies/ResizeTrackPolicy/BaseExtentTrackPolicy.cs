using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Composites;
using Elvoro.Core.Support.Interfaces.Policies;

namespace Elvoro.Core.Structures.Policies.ResizeTrackPolicy;

/// <summary>
/// Controls whether and how a track's extent (length) can be resized.
/// <para>
/// Override <see cref="CanResizeTrack"/> in a subclass to add type-specific
/// resize constraints, but <b>always call the base implementation first</b>
/// to preserve the universal <see cref="AllowResize"/> guard.
/// </para>
/// </summary>
/// <typeparam name="TTrack">The track type this policy governs.</typeparam>
/// <typeparam name="TItem">The item type stored in the track.</typeparam>
public class BaseExtentTrackPolicy<TTrack, TItem> : ITrackExtentPolicy<TTrack, TItem>
    where TTrack : BaseTrack<TTrack, TItem>
    where TItem : class, IUnique
{
    /// <summary>
    /// The constructor is protected, so only subclasses that fix the track and item types can be
    /// built. initExtent must be &gt;= 0.
    /// </summary>
    protected BaseExtentTrackPolicy(
        bool allowResize,
        int initExtent)
    {
        if (initExtent < 0) throw new ArgumentOutOfRangeException(nameof(initExtent), "Length must be >=0.");

        InitialExtent = initExtent;
        AllowResize = allowResize;
    }
    
    public int InitialExtent { get; }
    
    /// <summary>
    /// Whether the new track is allowed to be resized at all (track policies).
    /// </summary>
    public bool AllowResize { get; }

    /// <summary>
    /// Validates if the track can be resized due to the <see cref="AllowResize"/> field.
    /// <para>
    /// <b>Subclasses must call this first</b> and fail fast on its result before applying their own checks.
    /// </para>
    /// </summary>
    /// <param name="track">The track whose resize is being evaluated.</param>
    /// <param name="newExtent">The proposed new length.</param>
    public virtual ValidateResult CanResizeTrack(TTrack track, int newExtent)
    {
        // The AllowResize check comes first, so a non-resizable track reports that reason rather
        // than a range error.
        if (!AllowResize) return ValidateResult.Fail("Track does not support resizing.");

        if (newExtent < 0) return ValidateResult.Fail("New extent must be >=0.");

        return ValidateResult.Ok();
    }
}

/// <summary>
/// Bounded segment-track extent policy. Lowers minimum extent to zero.
/// <para>
/// Resizing down is blocked if the proposed new extent falls before the current segments' end.
/// </para>
/// </summary>
/// <typeparam name="TSegment">The segment type; must extend <see cref="ISegment{TSelf}"/>.</typeparam>
public class ExtentSegmentTrackPolicy<TSegment> : BaseExtentTrackPolicy<SegmentTrack<TSegment>, TSegment>
    where TSegment : class, ISegment<TSegment>
{
    public ExtentSegmentTrackPolicy(bool allowResize, int initExtent) 
        : base(allowResize, initExtent) 
    { }

    /// <summary>
    /// Validates a segment track resize: base policy check must pass,
    /// and the proposed length must not fall below the last segment's end (would orphan items).
    /// Note: all spans should have clipped, split, or shifted to be valid for the new extent before this is called.
    /// </summary>
    public override ValidateResult CanResizeTrack(SegmentTrack<TSegment> track, int newExtent)
    {
        // Base failures are recorded through vb.Check. The two segment checks abort the batch at
        // the first failure instead.
        return BatchValidate.Run(vb =>
        {
            vb.Check(() => base.CanResizeTrack(track, newExtent));

            // For example, if the last segment ends at 12, a new extent of 10 fails but 12 passes.
            if (newExtent < track.GetSegmentsSpan().End)
            {
                throw new BatchValidateAbortException(ValidateResult.Fail("New extent cannot be shorter than current segments end bound."));
            }
            // For example, with SpaceLength 4, an extent of 12 passes and 10 fails. A SpaceLength
            // of 0 would throw DivideByZeroException here.
            if (newExtent % track.SpaceLength != 0)
            {
                throw new BatchValidateAbortException(ValidateResult.Fail("New extent must be a multiple of the track's space length."));
            }
        });
    }
}

/// <summary>
/// Bounded span-track extent policy. Lowers minimum extent to zero.
/// </summary>
/// <typeparam name="TSpan">The span type; must extend <see cref="ISpan"/>.</typeparam>
public class ExtentSpanTrackPolicy<TSpan> : BaseExtentTrackPolicy<SpanTrack<TSpan>, TSpan>
    where TSpan : class, ISpan
{
    public ExtentSpanTrackPolicy(bool allowResize, int initExtent) 
        : base(allowResize, initExtent) 
    { }

    /// <summary>
    /// Validates a span track resize: base policy check must pass,
    /// the proposed length must not fall below current (would orphan items),
    /// </summary>
    public override ValidateResult CanResizeTrack(SpanTrack<TSpan> track, int newExtent)
    {
        return BatchValidate.Run(vb =>
        {
            vb.Check(() => base.CanResizeTrack(track, newExtent));

            // This compares against SpanLength, not a segment end bound, unlike the segment
            // policy.
            if (newExtent < track.SpanLength)
            {
                throw new BatchValidateAbortException(ValidateResult.Fail("New extent cannot be shorter than current spans initExtent."));
            }
            if (newExtent % track.SpaceLength != 0)
            {
                throw new BatchValidateAbortException(ValidateResult.Fail("New extent must be a multiple of the track's space length."));
            }
        });
    }
}

#region Unbounded policies

/// <summary>
/// An unbounded space can have physical extent resizes (the width of the track expands or shrinks to fit storage).
/// </summary>
public class UnboundedExtentTrackPolicy<TTrack, TItem> : ITrackExtentPolicy<TTrack, TItem>
    where TTrack : BaseTrack<TTrack, TItem>
    where TItem : class, IUnique
{
    /// <summary>
    /// AllowResize is never assigned, so it is always false. This agrees with CanResizeTrack, which
    /// always fails.
    /// </summary>
    public bool AllowResize { get; }
    public int InitialExtent { get; } = int.MaxValue; // infinite extent by default

    /// <summary>
    /// This fails unconditionally, whatever newExtent or track contents are given.
    /// </summary>
    public virtual ValidateResult CanResizeTrack(TTrack track, int newExtent)
    {
        return ValidateResult.Fail("Track does not support resizing.");
    }
}

#endregion
