/*
 * Value describing when a group of connections is revealed and for how long.
 */
using System.Collections.Frozen;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

public readonly record struct ConnectorRevealSpec(
    long StartTicks,
    long DurationTicks,
    IReadOnlyList<Guid> ConnectionIds)
{
    /// <summary>
    /// Built once at construction from ConnectionIds, so duplicate ids collapse.
    /// </summary>
    public FrozenSet<Guid> ConnectionIdSet { get; } = ConnectionIds.ToFrozenSet();
}
