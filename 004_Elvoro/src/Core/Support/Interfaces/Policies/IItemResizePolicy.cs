using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.Support.Interfaces.Policies;

/// <summary>
/// Policy for resizing existing keyed items.
/// Generic over track type and item type.
/// </summary>
public interface IItemResizePolicy<in TTrack, in TItem>
    where TTrack : ITrack<TTrack, TItem>
    where TItem : class, IUnique
{
    /// <summary>
    /// Checks whether the item may take newLength inside the track, given the spaces held at higher
    /// levels; it returns a result rather than throwing, so callers can validate before calling
    /// ApplyResize.
    /// </summary>
    ValidateResult ValidateResize(
        TTrack track,
        TItem item,
        int newLength,
        ISpaceHolder higherSpaces);

    /// <summary>
    /// Performs the resize after validation; callers should run ValidateResize first.
    /// </summary>
    void ApplyResize(TTrack track, TItem item, int newLength);
}
