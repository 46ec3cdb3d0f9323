using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Composites;
using Elvoro.Core.Support.Interfaces.Policies;

namespace Elvoro.Core.Structures.Policies.MoveTrackPolicy;

/// <summary>
/// Controls whether and how a track's starting index can be moved.
/// <para>
/// Override <see cref="CanMoveTrack"/> to add type-specific movement constraints,
/// but <b>always call the base implementation first</b> to preserve the universal
/// <see cref="AllowMovement"/> guard.
/// </para>
/// </summary>
/// <typeparam name="TTrack">The track type this policy governs.</typeparam>
/// <typeparam name="TItem">The item type stored in the track.</typeparam>
public class BasePositionableTrackPolicy<TTrack, TItem> : ITrackPositionPolicy<TTrack, TItem>
    where TTrack : BaseTrack<TTrack, TItem>
    where TItem : class, IUnique
{
    public BasePositionableTrackPolicy(
        bool allowMovement,
        int initialStart)
    {
        // A negative start is rejected at construction, and CanMoveTrack enforces the same lower
        // bound.
        if (initialStart < 0) throw new ArgumentOutOfRangeException(nameof(initialStart), "Initial start must be >=0.");

        AllowMovement = allowMovement;
        InitialStart = initialStart;
    }

    public int InitialStart { get; }

    /// <summary>
    /// Whether the track is allowed to be moved at all.
    /// </summary>
    public bool AllowMovement { get; }

    /// <summary>
    /// Validates if the track can be moved due to the <see cref="AllowMovement"/> field.
    /// <para>
    /// <b>Subclasses must call this first</b> and fail fast on its result before applying their own checks.
    /// </para>
    /// </summary>
    /// <param name="track">The track requesting the move.</param>
    /// <param name="newStart">
    /// The proposed new start index.
    /// </param>
    public virtual ValidateResult CanMoveTrack(TTrack track, int? newStart)
    {
        // A null newStart skips the range check and passes whenever movement is allowed. The range
        // failure is reported before the AllowMovement failure.
        if (newStart.HasValue && newStart < 0)
        {
            return ValidateResult.Fail("New start must be >=0.");
        }
        if (AllowMovement) return ValidateResult.Ok();

        return ValidateResult.Fail("Movement is not allowed for this track.");
    }
}
