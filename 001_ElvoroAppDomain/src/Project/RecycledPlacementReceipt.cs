/*
 * Immutable record of one recycled item: the item id and kind, its former parent id and index, the
 * deletion time, and two counts. The longer constructor restores every value exactly as given. The
 * shorter one assigns a fresh id, stamps the current UTC time and sets both counts to zero unless
 * they are supplied.
 */
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Project;

public sealed class RecycledPlacementReceipt : IRecyclable, IUnique
{
    public RecycledPlacementReceipt(
        Guid id,
        Guid itemId,
        RecycledItemKind kind,
        Guid originalParentId,
        int originalIndex,
        DateTimeOffset deletedAtUtc,
        int sweptItemCount,
        int scrubbedReferenceCount)
    {
        Id = id;
        ItemId = itemId;
        Kind = kind;
        OriginalParentId = originalParentId;
        OriginalIndex = originalIndex;
        DeletedAtUtc = deletedAtUtc;
        SweptItemCount = sweptItemCount;
        ScrubbedReferenceCount = scrubbedReferenceCount;
    }

    /// <summary>
    /// The id is random and DeletedAtUtc is read from the clock, so two receipts built from the
    /// same arguments still differ.
    /// </summary>
    public RecycledPlacementReceipt(
        Guid itemId,
        RecycledItemKind kind,
        Guid originalParentId,
        int originalIndex,
        int sweptItemCount = 0,
        int scrubbedReferenceCount = 0)
        : this(
            Guid.NewGuid(),
            itemId,
            kind,
            originalParentId,
            originalIndex,
            DateTimeOffset.UtcNow,
            sweptItemCount,
            scrubbedReferenceCount)
    {
    }

    public Guid Id { get; }
    public Guid ItemId { get; }
    public RecycledItemKind Kind { get; }
    public Guid OriginalParentId { get; }
    public int OriginalIndex { get; }
    public DateTimeOffset DeletedAtUtc { get; }
    public int SweptItemCount { get; }
    public int ScrubbedReferenceCount { get; }
}
