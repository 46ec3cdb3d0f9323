/*
 * Metric key identifier wrapping one Guid. ToString prints only that Guid, replacing the record's
 * default "Name { Value = … }" text.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EntityIdJsonConverter<MetricKeyId>))]
public readonly record struct MetricKeyId(Guid Value) : IEntityId<MetricKeyId>
{
    public static readonly MetricKeyId None = new(Guid.Empty);
    public static MetricKeyId New() => new(Guid.NewGuid());
    public static MetricKeyId FromGuid(Guid value) => new(value);

    public int CompareTo(MetricKeyId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
