using Elvoro.Core.DomainLogic.Validation.SingleInstances.BaseTypes;
using Elvoro.Core.DomainLogic.Validation.SingleInstances.Tracks;
using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Composites;
using Elvoro.Core.Support.Interfaces.Policies;

namespace Elvoro.Core.Structures.Policies.ResizeItemsPolicy;

/// <summary>
/// Base resize policy for items that are both <see cref="IUnique"/> and <see cref="IResizable{TSelf}"/>.
/// Validates resize via unique-storage rules; applies via <c>Replace</c> + <c>WithLength</c>.
/// <para>
/// Implements <see cref="IItemResizePolicy{TTrack,TItem}"/> for use by <c>BaseTrack.ResizeItem</c>.
/// Override <see cref="ValidateResize"/> in subclasses for type-specific behavior.
/// </para>
/// </summary>
public class BaseResizableItemPolicy<TTrack, TItem>
    : IItemResizePolicy<TTrack, TItem>
    where TTrack : BaseTrack<TTrack, TItem>
    where TItem : class, IUnique, IResizable<TItem>
{
    public void ApplyResize(TTrack track, TItem item, int newLength)
    {
        // The item is swapped through Replace for a new instance from WithLength, not changed in
        // place. Callers that hold the old reference keep seeing the old length.
        track.Replace(item, item.WithLength(newLength));
    }

    public virtual ValidateResult ValidateResize(TTrack track, TItem item, int newLength, ISpaceHolder higherSpaces)
    {
        // The item's own AllowSize rule runs before the positive-length check, so its message
        // comes first for invalid input.
        if (!item.AllowSize(newLength))
        {
            return ValidateResult.Fail("New item length is not valid.");
        }
        if (newLength <= 0)
        {
            return ValidateResult.Fail("New item length must be positive.");
        }
        // This last check confirms that the item is present in the track's storage.
        return UniqueListRules<TItem>.CanGetItem(track.GetStorage(), item);
    }
}

/// <summary>
/// Resize policy for <see cref="ISpan"/> items that are also <see cref="IResizable{TSelf}"/>.
/// Combines unique-storage uniqueness checks with span-specific containment and overlap validation.
/// Applied by <c>SpanTrack.ResizeItem</c>.
/// </summary>
public class ResizableSpanPolicy<TSpan>
    : BaseResizableItemPolicy<SpanTrack<TSpan>, TSpan>
    where TSpan : class, ISpan, IResizable<TSpan>
{
    public override ValidateResult ValidateResize(SpanTrack<TSpan> track, TSpan span, int newLength, ISpaceHolder higherSpaces)
    {
        return BatchValidate.Run(vb =>
        {
            vb.Check(() => base.ValidateResize(track, span, newLength, higherSpaces));
            // The overlap check runs against the resized copy, which is built here purely for
            // validation. ApplyResize later builds a second copy.
            vb.Check(() => SpanTrackRules<TSpan>.CanReplace(track, span, span.WithLength(newLength)));
        });
    }
}

/// <summary>
/// Resize policy for <see cref="ISegment{TSelf}"/> items that are also <see cref="IResizable{TSelf}"/>.
/// Combines unique-storage uniqueness checks with segment-specific slot-length and overlap validation.
/// Applied by <c>SegmentTrack.ResizeItem</c>.
/// </summary>
public class ResizableSegmentPolicy<TSegment>
    : BaseResizableItemPolicy<SegmentTrack<TSegment>, TSegment>
    where TSegment : class, ISegment<TSegment>, IResizable<TSegment>
{
    public override ValidateResult ValidateResize(SegmentTrack<TSegment> track, TSegment segment, int newLength, ISpaceHolder higherSpaces)
    {
        return BatchValidate.Run(vb =>
        {
            vb.Check(() => base.ValidateResize(track, segment, newLength, higherSpaces));
            // higherSpaces is passed through only to the segment rules. The base and span policies
            // do not use it.
            vb.Check(() => SegmentTrackRules<TSegment>.CanReplace(track, segment, segment.WithLength(newLength), higherSpaces));
        });
    }
}
