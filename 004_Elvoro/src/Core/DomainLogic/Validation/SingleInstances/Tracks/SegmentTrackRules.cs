/*
 * Decides whether changes to a segment track may be made, returning a ValidateResult with a
 * message rather than throwing. CanPlace holds the placement rules: positive lengths, inside the
 * track extent, no overlap among candidates or with existing segments not listed in ignoreIds, and
 * optional coverage by space owned in a higher holder. The public methods pair CanPlace with
 * UniqueListRules checks on the track's storage. They pass the ids of replaced or moved segments
 * as ignoreIds so those segments do not clash with their own old places.
 */
using Elvoro.Core.DomainLogic.Validation.SingleInstances.BaseTypes;
using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Composites;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Core.DomainLogic.Validation.SingleInstances.Tracks;

public static class SegmentTrackRules<TSegment> where TSegment : class, ISegment<TSegment>
{
	internal static ValidateResult CanPlace(SegmentTrack<TSegment> track,
	IReadOnlyList<HalfOpenRange> segments,
	IReadOnlyList<Guid>? ignoreIds = null,
	ISpaceHolder? higherSpaces = null)
	{
		// Sorting by start lets the overlap loop below compare only neighbours instead of every
		// pair.
		List<HalfOpenRange> ordered = segments.OrderBy(r => r.Start).ToList();

		if( ordered.Any(r => r.Length <= 0) )
			return ValidateResult.Fail("Candidate range contains invalid segment with zero or negative length.");

		if( !track.ExtentRange.Contains(ordered) )
			return ValidateResult.Fail("Candidate range exceeds track bounds.");

		for( int i = 0 ; i < ordered.Count - 1 ; i++ )
		{
			// Neighbours are compared after mapping through GetSpaceBoundsInIndexGrid, and only
			// End greater than the next Start fails, so mapped ranges that merely touch pass.
			HalfOpenRange current = track.GetSpaceBoundsInIndexGrid(ordered[i]);
			HalfOpenRange next = track.GetSpaceBoundsInIndexGrid(ordered[i + 1]);
			if( current.End > next.Start )
				return ValidateResult.Fail("Candidate range overlaps with another segment.");
		}

		// Skipped on an empty track; otherwise any existing segment overlapping a candidate's
		// mapped bounds fails, unless its id is in ignoreIds.
		if( !track.IsEmpty && ordered.Any(seg => track.GetSegmentsOverlapping(track.GetSpaceBoundsInIndexGrid(seg), ignoreIds).Any()) )
			return ValidateResult.Fail("Candidate range overlaps a space owned by an unignored segment.");

		if( higherSpaces is not null )
		{
			// A track with no Start uses offset 0; candidates are shifted into the parent's index
			// space before being checked against higherSpaces.
			int parentIndexOffset = track.Start.GetValueOrDefault();
			if( ordered.Any(segment => !higherSpaces.IsFullyCoveredByOwnedSpace(track.GetSpaceGridRange(segment.Shift(parentIndexOffset)))) )
				return ValidateResult.Fail("Candidate range is not fully covered by exactly one space owned in a higher space.");
		}

		return ValidateResult.Ok();
	}

	/// <summary>
	/// Segment overload: reduces each segment to its Range and applies the same range rules.
	/// </summary>
	internal static ValidateResult CanPlace(SegmentTrack<TSegment> track,
	IEnumerable<TSegment> segments,
	IReadOnlyList<Guid>? ignoreIds = null,
	ISpaceHolder? higherSpaces = null)
		=> CanPlace(track, segments.Select(s => s.Range).ToList(), ignoreIds, higherSpaces);

	public static ValidateResult CanAdd(SegmentTrack<TSegment> track, TSegment segment, ISpaceHolder? higherSpaces = null)
		=> BatchValidate.Run(vb =>
		{
			// An empty ignore list means every existing segment counts as an obstacle.
			vb.Check(() => CanPlace(track, [segment], [], higherSpaces));
			vb.Check(() => UniqueListRules<TSegment>.CanAdd(track.GetStorage(), segment));
		});

	public static ValidateResult CanRemove(SegmentTrack<TSegment> track, TSegment segment)
		=> UniqueListRules<TSegment>.CanRemove(track.GetStorage(), segment);

	public static ValidateResult CanReplace(SegmentTrack<TSegment> track, TSegment replaceSegment, TSegment newSegment, ISpaceHolder? higherSpaces = null)
		=> BatchValidate.Run(vb =>
		{
			// The replaced segment's id is ignored so the new one may occupy the space it frees.
			vb.Check(() => CanPlace(track, [newSegment], [replaceSegment.Id], higherSpaces));
			vb.Check(() => UniqueListRules<TSegment>.CanReplace(track.GetStorage(), replaceSegment, newSegment));
		});

	public static ValidateResult CanAddRange(SegmentTrack<TSegment> track, IReadOnlyList<TSegment> spans, ISpaceHolder? higherSpaces = null)
		=> BatchValidate.Run(vb =>
		{
			vb.Check(() => CanPlace(track, spans, [], higherSpaces));
			vb.Check(() => UniqueListRules<TSegment>.CanAddRange(track.GetStorage(), spans));
		});

	public static ValidateResult CanRemoveRange(SegmentTrack<TSegment> track, IReadOnlyList<TSegment> items)
		=> UniqueListRules<TSegment>.CanRemoveRange(track.GetStorage(), items);

	public static ValidateResult CanMove(SegmentTrack<TSegment> track, TSegment segment, int newStart, ISpaceHolder? higherSpaces = null)
	{
		// Rejected before the batch runs, so a no-op move reports only this message.
		if( newStart == segment.Start )
			return ValidateResult.Fail("New start index must be different from old index.");

		return BatchValidate.Run(vb =>
		{
			vb.Check(() => CanRemove(track, segment));
			// Ignoring the segment's own id lets the moved copy overlap the place it leaves.
			vb.Check(() => CanPlace(track, [segment.WithStart(newStart)], [segment.Id], higherSpaces));
		});
	}

	public static ValidateResult CanMoveRange(SegmentTrack<TSegment> track, IEnumerable<TSegment> segments, int newStart, ISpaceHolder? higherSpaces = null)
	{
		List<TSegment> sorted = segments.OrderBy(s => s.Start).ToList();
		if( sorted.Count == 0 )
			return ValidateResult.Fail("Cannot move an empty segment range.");

		return BatchValidate.Run(vb =>
		{
			vb.Check(() => CanRemoveRange(track, sorted));
			// Every segment shifts by the same delta, keeping the gaps between them: starts 2 and
			// 5 with newStart 10 give delta 8, so 10 and 13.
			int delta = newStart - sorted[0].Start;
			List<TSegment> movedSegments = sorted.Select(s => s.WithStart(s.Start + delta)).ToList();
			List<Guid> ignoreIds = sorted.Select(s => s.Id).ToList();
			vb.Check(() => CanPlace(track, movedSegments, ignoreIds, higherSpaces));
		});
	}
}
