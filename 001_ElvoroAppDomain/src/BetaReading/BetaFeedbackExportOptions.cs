/*
 * Bundles beta feedback export settings and works out two of them: which sheet units to produce
 * and which configured metrics to keep.
 */
using Elvoro.AppDomain.Metrics;

namespace Elvoro.AppDomain.BetaReading;

public sealed record BetaFeedbackExportOptions(
    IReadOnlySet<Guid>? IncludedMetricKeyIds = null,
    bool IncludeComments = true,
    IReadOnlySet<Guid>? FolderScope = null,
    BetaFeedbackSheetUnit SheetUnit = default,
    IReadOnlySet<Guid>? RequiredSceneIds = null,
    bool FolderScopeIsExplicit = false,
    IReadOnlySet<Guid>? RootSceneIds = null,
    IReadOnlyList<string>? LayerNames = null,
    IReadOnlyList<BetaFeedbackSheetUnit>? SheetUnits = null)
{
    public BetaFeedbackExportContext Context { get; init; }

    /// <summary>
    /// A null or empty SheetUnits falls back to a one-item list holding SheetUnit.
    /// </summary>
    public IReadOnlyList<BetaFeedbackSheetUnit> EffectiveSheetUnits =>
        SheetUnits is { Count: > 0 } ? SheetUnits : [SheetUnit];

    public IReadOnlyList<MetricKey> SelectedMetrics(IReadOnlyList<MetricKey> configuredMetrics)
    {
        ArgumentNullException.ThrowIfNull(configuredMetrics);
        // A null filter keeps every metric; otherwise the input order is kept, with matching done
        // on Id.Value.
        return IncludedMetricKeyIds is null
            ? configuredMetrics
            : configuredMetrics.Where(metric => IncludedMetricKeyIds.Contains(metric.Id.Value)).ToList();
    }
}
