using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace Elvoro.VisualCore.Analytics.Threads;

/// <summary>
/// Dataset-local, non-persistent eight-cell presence for every tag.
/// </summary>
public sealed class TagPassagePresenceIndex
{
	/// <summary>
	/// Frozen only after construction is complete. Empty and query code can
	/// then read without locks and without defensive copies.
	/// </summary>
	private readonly FrozenDictionary<Guid, TagPassagePresenceCell> _cellsByTagId;

	/// <summary>
	/// Internal by design: only this assembly may publish a complete,
	/// immutable snapshot.
	/// </summary>
	internal TagPassagePresenceIndex(
		FrozenDictionary<Guid, TagPassagePresenceCell> cellsByTagId)
	{
		// The dictionary is stored as given; being frozen, it cannot change after publication.
		_cellsByTagId = cellsByTagId;
	}

	/// <summary>The no-load value: no tag matches any filter.</summary>
	public static TagPassagePresenceIndex Empty { get; } =
		new(FrozenDictionary<Guid, TagPassagePresenceCell>.Empty);

	public bool HasMatch(Guid tagId, TagPassageSourceFilter filter)
	{
		// A tag missing from the map has no cells and never matches; a zero mask matches nothing.
		return _cellsByTagId.TryGetValue(tagId, out var cells) &&
			(cells & filter.AllowedMask()) != 0;
	}

	/// <summary>
	/// Yields every tag with at least one cell allowed by the filter.
	/// </summary>
	public IEnumerable<Guid> TagIdsMatching(TagPassageSourceFilter filter)
	{
		var mask = filter.AllowedMask();
		foreach (var (tagId, cells) in _cellsByTagId)
		{
			// Any single overlapping cell is enough; the filter asks for at least one allowed
			// cell, not all of them.
			if ((cells & mask) != 0)
			{
				yield return tagId;
			}
		}
	}
}
