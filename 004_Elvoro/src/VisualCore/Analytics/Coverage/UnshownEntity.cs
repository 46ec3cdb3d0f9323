namespace Elvoro.VisualCore.Analytics.Coverage;

/// <summary>
/// One Tag child present in the project but absent from the current presentation set. Its
/// scene counts are the current AnalyticsDataset's own presentation-set numbers and are never
/// replaced by master-wide usage.
/// </summary>
/// <param name="Tag">The authored Tag, with its category, ancestor chain, and full path.</param>
public sealed record UnshownEntity(AnalyticsTagFacts Tag);
