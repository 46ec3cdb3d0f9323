using System;

namespace Elvoro.VisualCore.Analytics.Threads;

/// <summary>
/// Pure mapping from persisted source vocabulary onto the eight-cell grid.
/// </summary>
public static class TagPassagePresenceCells
{
	/// <summary>
	/// Every known source/arity combination has exactly one cell. An unknown
	/// enum indicates an incompatible schema snapshot, not user filter input.
	/// </summary>
	public static TagPassagePresenceCell Of(
		AnalyticsSourceKind sourceKind, bool isRelationship)
	{
		// Only the four listed kinds map; any other value throws instead of falling into a default
		// cell.
		return sourceKind switch
		{
			AnalyticsSourceKind.DraftAnnotation =>
				isRelationship
					? TagPassagePresenceCell.ManuscriptRelationship
					: TagPassagePresenceCell.ManuscriptSolo,
			AnalyticsSourceKind.PlanBeat =>
				isRelationship
					? TagPassagePresenceCell.BeatRelationship
					: TagPassagePresenceCell.BeatSolo,
			AnalyticsSourceKind.PlanShift =>
				isRelationship
					? TagPassagePresenceCell.ShiftRelationship
					: TagPassagePresenceCell.ShiftSolo,
			AnalyticsSourceKind.NoteAnnotation =>
				isRelationship
					? TagPassagePresenceCell.NoteRelationship
					: TagPassagePresenceCell.NoteSolo,
			_ => throw new ArgumentOutOfRangeException(
				nameof(sourceKind), sourceKind,
				"Unknown Analytics source kind."),
		};
	}

	/// <summary>
	/// Determines the at-least-one-present filter as parallel source and
	/// arrangement axes. Empty axes produce zero.
	/// </summary>
	public static TagPassagePresenceCell AllowedMask(
		this TagPassageSourceFilter filter)
	{
		// Each cell needs both a source axis and an arrangement axis. Selecting only Manuscript
		// with neither Solo nor Relationship gives None, which matches no tag.
		var mask = TagPassagePresenceCell.None;
		// Manuscript plus Solo alone adds only ManuscriptSolo; adding Relationship also sets
		// ManuscriptRelationship.
		if (filter.IncludeManuscript)
		{
			if (filter.IncludeSolo)
			{
				mask |= TagPassagePresenceCell.ManuscriptSolo;
			}
			if (filter.IncludeRelationship)
			{
				mask |= TagPassagePresenceCell.ManuscriptRelationship;
			}
		}
		if (filter.IncludeBeat)
		{
			if (filter.IncludeSolo)
			{
				mask |= TagPassagePresenceCell.BeatSolo;
			}
			if (filter.IncludeRelationship)
			{
				mask |= TagPassagePresenceCell.BeatRelationship;
			}
		}
		if (filter.IncludeShift)
		{
			if (filter.IncludeSolo)
			{
				mask |= TagPassagePresenceCell.ShiftSolo;
			}
			if (filter.IncludeRelationship)
			{
				mask |= TagPassagePresenceCell.ShiftRelationship;
			}
		}
		// The note axis mirrors the other three, so turning off both Solo and Relationship empties
		// every source at once.
		if (filter.IncludeNotes)
		{
			if (filter.IncludeSolo)
			{
				mask |= TagPassagePresenceCell.NoteSolo;
			}
			if (filter.IncludeRelationship)
			{
				mask |= TagPassagePresenceCell.NoteRelationship;
			}
		}
		return mask;
	}
}
