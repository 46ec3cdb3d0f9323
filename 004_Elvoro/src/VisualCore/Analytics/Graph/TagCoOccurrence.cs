/*
 * Pairs two tags with their shared count and a normalized weight.
 */
using Elvoro.VisualCore.Analytics.Arcs;

namespace Elvoro.VisualCore.Analytics.Graph;

public sealed record TagCoOccurrence(AnalyticsTagFacts TagA, AnalyticsTagFacts TagB, int SharedCount, double NormalizedWeight);
