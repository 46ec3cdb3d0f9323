/*
 * Persisted record of a deleted item: its kind and id, the parent and index it was removed from,
 * the deletion time, and two counts.
 */
namespace Elvoro.Persistence.Dtos.Project;

using System;

using Elvoro.Persistence.Dtos.Shared.Kinds;
using Elvoro.Persistence.Interfaces;

public sealed class RecycledPlacementDto : IDto
{
    public Guid Id { get; init; }
    public RecycledPlacementKind Kind { get; init; }
    public Guid ItemId { get; init; }
    public Guid OriginalParentId { get; init; }
    public int OriginalIndex { get; init; }
    /// <summary>
    /// DateTimeOffset stores the offset together with the time.
    /// </summary>
    public DateTimeOffset DeletedAtUtc { get; init; }
    public int SweptItemCount { get; init; }
    public int ScrubbedReferenceCount { get; init; }
}
