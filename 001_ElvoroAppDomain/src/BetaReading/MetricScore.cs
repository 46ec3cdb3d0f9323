/*
 * Pairs a metric key id with a score that must be finite; NaN or an infinity throws a domain
 * validation exception at construction.
 */
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.AppDomain.BetaReading;

public sealed record MetricScore(Guid MetricKeyId, double Value)
{
    public double Value { get; init; } = ThrowIfNotFinite(Value);

    private static double ThrowIfNotFinite(double value)
    {
        if (double.IsFinite(value)) return value;
        throw new DomainValidationException($"MetricScore.Value must be a finite number (got {value}).");
    }
}
