/*
 * Exposes the static span-track checks through the IContiguousTrackRules interface, so the same
 * contiguous-track code can validate a SpanTrack. Each member passes its arguments straight to a
 * SpanTrackRules method and returns that result unchanged.
 */
using Elvoro.Core.DomainLogic.Validation.SingleInstances.Tracks;
using Elvoro.Core.DomainLogic.Validation.Utility;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;
using Elvoro.Core.Support.Interfaces.Composites;

namespace Elvoro.Core.DomainLogic.Validation.Orchestrators.ContiguousOrchestrators.Adaptors;

public class SpanRulesAdaptor<TSpan> : IContiguousTrackRules<SpanTrack<TSpan>, TSpan> where TSpan : class, ISpan
{
    /// <summary>
    /// One shared, stateless instance for each TSpan; the private constructor blocks any others.
    /// </summary>
    public static readonly SpanRulesAdaptor<TSpan> Instance = new();

    private SpanRulesAdaptor() { }

    public ValidateResult CanGetRange(
        SpanTrack<TSpan> track,
        HalfOpenRange range)
        => SpanTrackRules<TSpan>.CanGetRange(track, range);

    /// <summary>
    /// The interface's item check maps onto the span-specific CanGetSpans rather than onto a method
    /// with the same name.
    /// </summary>
    public ValidateResult CanGetItems(
        SpanTrack<TSpan> track,
        IEnumerable<TSpan> items)
        => SpanTrackRules<TSpan>.CanGetSpans(track, items);

    public ValidateResult CanRemoveRange(
        SpanTrack<TSpan> track,
        HalfOpenRange range)
        => SpanTrackRules<TSpan>.CanRemoveRange(track, range);

    public ValidateResult CanInsertRange(
        SpanTrack<TSpan> track,
        int index,
        IReadOnlyList<TSpan> items)
        => SpanTrackRules<TSpan>.CanInsertRange(track, index, items);

    public ValidateResult CanMoveRange(
        SpanTrack<TSpan> track,
        HalfOpenRange range,
        int dropIndex)
        => SpanTrackRules<TSpan>.CanMoveRange(track, range, dropIndex);
}
