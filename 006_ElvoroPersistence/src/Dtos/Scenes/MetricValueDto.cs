/*
 * One stored metric reading, linking a value to a metric key by id.
 */
namespace Elvoro.Persistence.Dtos.Scenes;

using System;

public sealed class MetricValueDto
{
    public Guid Id { get; init; }
    public Guid MetricKeyId { get; init; }
    public double Value { get; init; }
}
