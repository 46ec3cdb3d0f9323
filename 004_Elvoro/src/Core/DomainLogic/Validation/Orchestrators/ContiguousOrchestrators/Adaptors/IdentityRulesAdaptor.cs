/*
 * Exposes the static identity-track checks through the IContiguousTrackRules interface, so code
 * that works against that interface can validate an IdentityTrack. Each member passes its
 * arguments unchanged to the IdentityTrackRules method of the same name and returns that
 * ValidateResult.
 */
using Elvoro.Core.DomainLogic.Validation.SingleInstances.Tracks;
using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.DomainLogic.Validation.Orchestrators.ContiguousOrchestrators.Adaptors;

public class IdentityRulesAdaptor<TItem> : IContiguousTrackRules<IdentityTrack<TItem>, TItem> where TItem : class, IUnique
{
    /// <summary>
    /// Generic statics give one shared instance for each TItem, and the private constructor keeps
    /// it the only instance. The adaptor holds no state of its own.
    /// </summary>
    public static readonly IdentityRulesAdaptor<TItem> Instance = new();

    private IdentityRulesAdaptor() { }

    public ValidateResult CanGetRange(
        IdentityTrack<TItem> t,
        HalfOpenRange r)
        => IdentityTrackRules<TItem>.CanGetRange(t, r);

    public ValidateResult CanGetItems(
        IdentityTrack<TItem> t,
        IEnumerable<TItem> items)
        => IdentityTrackRules<TItem>.CanGetItems(t, items);

    public ValidateResult CanRemoveRange(
        IdentityTrack<TItem> t,
        HalfOpenRange r)
        => IdentityTrackRules<TItem>.CanRemoveRange(t, r);

    public ValidateResult CanInsertRange(
        IdentityTrack<TItem> t,
        int index,
        IReadOnlyList<TItem> items)
        => IdentityTrackRules<TItem>.CanInsertRange(t, index, items);

    public ValidateResult CanMoveRange(
        IdentityTrack<TItem> t,
        HalfOpenRange r,
        int dropIndex)
        => IdentityTrackRules<TItem>.CanMoveRange(t, r, dropIndex);
}
