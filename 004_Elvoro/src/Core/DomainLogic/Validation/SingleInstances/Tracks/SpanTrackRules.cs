/*
 * Decides whether changes to a span track may be made, returning a ValidateResult with a message.
 * CanAdjustSpans holds the only span-specific rule: every added or removed length must be
 * positive, and the track's resulting total length must lie within its extent. Operations that add
 * or replace spans combine that length check with the matching UniqueListRules check. Removal,
 * lookup, move and swap operations pass straight to UniqueListRules, which get the track itself as
 * the list, whereas SegmentTrackRules hands over the track's storage. Moves and swaps keep the
 * total length, so they need no length check.
 */
using Elvoro.Core.DomainLogic.Validation.SingleInstances.BaseTypes;
using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Composites;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Core.DomainLogic.Validation.SingleInstances.Tracks;

public static class SpanTrackRules<TSpan> where TSpan : class, ISpan
{
	public static ValidateResult CanAdjustSpans(SpanTrack<TSpan> track, IReadOnlyList<int> addSpans, IReadOnlyList<int> removeSpans)
	{
		// Checks both lists before summing; empty lists pass this test and contribute zero to the
		// total.
		if( addSpans.Any(s => s <= 0) || removeSpans.Any(s => s <= 0) )
			return ValidateResult.Fail("Span length must be positive.");

		// Net new total: SpanLength 10, removing a span of 3 and adding one of 5, gives 10 - 3 + 5
		// = 12, which must then lie in ExtentRange.
		int newSpanLength = track.SpanLength - removeSpans.Sum() + addSpans.Sum();

		if( !track.ExtentRange.Contains(newSpanLength) )
			return ValidateResult.Fail("New span length exceeds allowed track length.");

		return ValidateResult.Ok();
	}

	/// <summary>
	/// Span overload: reduces each span to its Length and applies the same rule.
	/// </summary>
	public static ValidateResult CanAdjustSpans(SpanTrack<TSpan> track, IReadOnlyList<TSpan> addSpans, IReadOnlyList<TSpan> removeSpans)
		=> CanAdjustSpans(track, addSpans.Select(span => span.Length).ToList(), removeSpans.Select(span => span.Length).ToList());

	public static ValidateResult CanGetRange(SpanTrack<TSpan> track, HalfOpenRange range)
		=> UniqueListRules<TSpan>.CanGetRange(track, range);

	public static ValidateResult CanGetSpans(SpanTrack<TSpan> track, IEnumerable<TSpan> spans)
		=> UniqueListRules<TSpan>.CanGetItems(track, spans);

	public static ValidateResult CanAdd(SpanTrack<TSpan> track, TSpan span)
		=> BatchValidate.Run(vb =>
		{
			// Adding one span counts only its length as growth, with nothing removed.
			vb.Check(() => CanAdjustSpans(track, [span], []));
			vb.Check(() => UniqueListRules<TSpan>.CanAdd(track, span));
		});

	public static ValidateResult CanRemove(SpanTrack<TSpan> track, TSpan span)
		=> UniqueListRules<TSpan>.CanRemove(track, span);

	public static ValidateResult CanReplace(SpanTrack<TSpan> track, TSpan replaceSpan, TSpan newSpan)
		=> BatchValidate.Run(vb =>
		{
			// Replacing counts the new span as added and the old one as removed, so only the
			// difference in their lengths moves the total.
			vb.Check(() => CanAdjustSpans(track, [newSpan], [replaceSpan]));
			vb.Check(() => UniqueListRules<TSpan>.CanReplace(track, replaceSpan, newSpan));
		});

	public static ValidateResult CanAddRange(SpanTrack<TSpan> track, IReadOnlyList<TSpan> spans)
		=> BatchValidate.Run(vb =>
		{
			vb.Check(() => CanAdjustSpans(track, spans, []));
			vb.Check(() => UniqueListRules<TSpan>.CanAddRange(track, spans));
		});

	public static ValidateResult CanRemoveRange(SpanTrack<TSpan> track, IReadOnlyList<TSpan> items)
		=> UniqueListRules<TSpan>.CanRemoveRange(track, items);

	public static ValidateResult CanInsert(SpanTrack<TSpan> track, int index, TSpan span)
		=> BatchValidate.Run(vb =>
		{
			vb.Check(() => CanAdjustSpans(track, [span], []));
			// Insertion changes the total length just as adding does; the index itself is checked
			// only by UniqueListRules.
			vb.Check(() => UniqueListRules<TSpan>.CanInsert(track, index, span));
		});

	/// <summary>
	/// Index-based moves leave the total length unchanged, so only the list rules apply.
	/// </summary>
	public static ValidateResult CanMove(SpanTrack<TSpan> track, int oldIndex, int newIndex)
		=> UniqueListRules<TSpan>.CanMove(track, oldIndex, newIndex);

	public static ValidateResult CanRemoveAt(SpanTrack<TSpan> track, int index)
		=> UniqueListRules<TSpan>.CanRemoveAt(track, index);

	public static ValidateResult CanInsertRange(SpanTrack<TSpan> track, int index, IReadOnlyList<TSpan> spans)
		=> BatchValidate.Run(vb =>
		{
			vb.Check(() => CanAdjustSpans(track, spans, []));
			vb.Check(() => UniqueListRules<TSpan>.CanInsertRange(track, index, spans));
		});

	/// <summary>
	/// Removal by range can only shorten the track, so no length check is made here.
	/// </summary>
	public static ValidateResult CanRemoveRange(SpanTrack<TSpan> track, HalfOpenRange range)
		=> UniqueListRules<TSpan>.CanRemoveRange(track, range);

	public static ValidateResult CanMoveRange(SpanTrack<TSpan> track, HalfOpenRange range, int dropIndex)
		=> UniqueListRules<TSpan>.CanMoveRange(track, range, dropIndex);

	public static ValidateResult CanSwapRanges(SpanTrack<TSpan> track, HalfOpenRange a, HalfOpenRange b)
		=> UniqueListRules<TSpan>.CanSwapRanges(track, a, b);

	public static ValidateResult CanMove(SpanTrack<TSpan> track, TSpan span, int newIndex)
		=> UniqueListRules<TSpan>.CanMove(track, span, newIndex);

	public static ValidateResult CanMoveRange(SpanTrack<TSpan> track, TSpan fromSpan, TSpan toSpan, int newIndex)
		=> UniqueListRules<TSpan>.CanMoveRange(track, fromSpan, toSpan, newIndex);

	/// <summary>
	/// Swapping rearranges spans without changing the total, so it is left to the list rules alone.
	/// </summary>
	public static ValidateResult CanSwapRanges(SpanTrack<TSpan> track, TSpan fromASpan, TSpan toASpan, TSpan fromBSpan, TSpan toBSpan)
		=> UniqueListRules<TSpan>.CanSwapRanges(track, fromASpan, toASpan, fromBSpan, toBSpan);
}
