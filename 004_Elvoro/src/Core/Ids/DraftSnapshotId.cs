/*
 * Wraps a Guid as the draft snapshot key; two instances are equal exactly when their Guids are
 * equal, and they sort by Guid order.
 */
using System;
using System.Text.Json.Serialization;

namespace Elvoro.Core.Ids;

/// <summary>
/// Strongly-typed identifier for draft snapshots.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<DraftSnapshotId>))]
public readonly record struct DraftSnapshotId(Guid Value) : IEntityId<DraftSnapshotId>
{
    public static readonly DraftSnapshotId None = new(Guid.Empty);

    /// <summary>
    /// Each call draws a fresh random Guid from Guid.NewGuid.
    /// </summary>
    public static DraftSnapshotId New() => new(Guid.NewGuid());
    public static DraftSnapshotId FromGuid(Guid value) => new(value);

    public int CompareTo(DraftSnapshotId other) => Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();
}
