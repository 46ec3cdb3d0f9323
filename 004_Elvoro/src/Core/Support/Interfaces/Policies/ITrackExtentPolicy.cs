using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections;

namespace Elvoro.Core.Support.Interfaces.Policies;

/// <summary>
/// Policy for the extent behavior of a specific Track Kind.
/// Generic over track type, and item type.
/// </summary>
public interface ITrackExtentPolicy<in TTrack, TItem>
    where TTrack : ITrack<TTrack, TItem>
    where TItem : class, IUnique
{
    /// <summary>
    /// Initial extent for this track
    /// </summary>
    int InitialExtent { get; }

    /// <summary>
    /// Can we even change this?
    /// </summary>
    bool AllowResize { get; }

    /// <summary>
    /// Check if the track would allow a resize.
    /// </summary>
    ValidateResult CanResizeTrack(TTrack track, int newLength);
}
