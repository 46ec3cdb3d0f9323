/*
 * Defines a track as a mutable unique collection, an indexed read-only list, a self-typed clone
 * and a Guid-identified entity, with optional extent and position policies, a storage view and a
 * Reflow operation.
 */
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Policies;

namespace Elvoro.Core.Support.Interfaces.Collections;

public interface ITrack<TTrack, TItem> : IUniqueCollection<TItem>, IReadOnlyUniqueList<TItem>, ICloneable<TTrack>, IUnique
    where TTrack : ITrack<TTrack, TItem>, ICloneable<TTrack>
    where TItem : class, IUnique
{
    ITrackExtentPolicy<TTrack, TItem>? TrackExtentPolicy { get; }
    ITrackPositionPolicy<TTrack, TItem>? TrackPositionPolicy { get; }
    IReadOnlyUniqueList<TItem> GetStorage();
    void Reflow();
}
