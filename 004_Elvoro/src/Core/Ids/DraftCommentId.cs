/*
 * Gives draft comments a distinct Guid-backed key type, so one can't stand in for another entity's
 * key.
 */
using System;
using System.Text.Json.Serialization;

namespace Elvoro.Core.Ids;

/// <summary>
/// Strongly-typed identifier for draft comments.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<DraftCommentId>))]
public readonly record struct DraftCommentId(Guid Value) : IEntityId<DraftCommentId>
{
    public static readonly DraftCommentId None = new(Guid.Empty);

    public static DraftCommentId New() => new(Guid.NewGuid());
    /// <summary>
    /// Wraps the Guid without any check, so passing Guid.Empty yields a value equal to None.
    /// </summary>
    public static DraftCommentId FromGuid(Guid value) => new(value);

    public int CompareTo(DraftCommentId other) => Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();
}
