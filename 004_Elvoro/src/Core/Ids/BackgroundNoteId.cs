/*
 * Wraps a Guid in its own type so background-note ids can't be mixed up with other id kinds, and
 * JSON reads and writes it as a plain Guid string.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EntityIdJsonConverter<BackgroundNoteId>))]
public readonly record struct BackgroundNoteId(Guid Value) : IEntityId<BackgroundNoteId>
{
    public static readonly BackgroundNoteId None = new(Guid.Empty);
    public static BackgroundNoteId New() => new(Guid.NewGuid());
    public static BackgroundNoteId FromGuid(Guid value) => new(value);

    public int CompareTo(BackgroundNoteId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
