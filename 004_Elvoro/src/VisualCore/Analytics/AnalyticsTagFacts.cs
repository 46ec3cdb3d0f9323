/*
 * Tag record; TagId keys AnalyticsDataset.TagById, so duplicate ids make construction throw.
 */
namespace Elvoro.VisualCore.Analytics;

public sealed record AnalyticsTagFacts(
    Guid TagId,
    string Name,
    Guid TagTypeId,
    string TagTypeName,
    string ColorHex,
    bool IsDefinedInWorldbuilding);
