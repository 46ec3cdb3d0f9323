using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections;

namespace Elvoro.Core.Support.Interfaces.Policies;

/// <summary>
/// Policy for the positional behavior of a specific Track Kind.
/// Generic over track type, and item type.
/// </summary>
public interface ITrackPositionPolicy<in TTrack, in TItem>
    where TTrack : ITrack<TTrack, TItem>
    where TItem : class, IUnique
{
    /// <summary>
    /// Initial start for this track
    /// </summary>
    int InitialStart { get; }

    /// <summary>
    /// Can we even change this?
    /// </summary>
    bool AllowMovement { get; }

    /// <summary>
    /// Check if the track would allow a move.
    /// </summary>
    ValidateResult CanMoveTrack(TTrack track, int? newStart);
}
