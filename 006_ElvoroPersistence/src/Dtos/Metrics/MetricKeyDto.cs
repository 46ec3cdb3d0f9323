/*
 * Persisted metric definition with a name, a display color, a Min to Max range and a completeness
 * flag.
 */
namespace Elvoro.Persistence.Dtos.Metrics;

using System;

using Elvoro.Persistence.Interfaces;

public sealed class MetricKeyDto : IDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Mid-grey fallback used when no color is supplied.
    /// </summary>
    public string ColorHex { get; init; } = "#808080";
    public double Min { get; init; }
    public double Max { get; init; }
    public bool ExpectedComplete { get; init; }
}
