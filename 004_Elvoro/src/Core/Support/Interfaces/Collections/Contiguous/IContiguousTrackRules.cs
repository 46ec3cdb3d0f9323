/*
 * Declares pre-checks for range reads, item lookups, removals, insertions and moves on a track,
 * each returning a ValidateResult instead of changing the track. Both type parameters are
 * contravariant, so rules written for a base track or item type also serve derived ones.
 */
using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.Support.Interfaces.Collections.Contiguous;

public interface IContiguousTrackRules<in TTrack, in TItem>
    where TTrack : ITrack<TTrack, TItem>, IUniqueList<TItem>
    where TItem : class, IUnique
{
    ValidateResult CanGetRange(TTrack track, HalfOpenRange range);
    ValidateResult CanGetItems(TTrack track, IEnumerable<TItem> items);
    ValidateResult CanRemoveRange(TTrack track, HalfOpenRange range);
    ValidateResult CanInsertRange(TTrack track, int index, IReadOnlyList<TItem> items);
    ValidateResult CanMoveRange(TTrack track, HalfOpenRange range, int dropIndex);
}
