namespace Elvoro.VisualCore.Guidance;

/// <summary>
/// Steps run in list order.
/// </summary>
public sealed record GuidedTourChapter(
    string Id,
    string Title,
    string Summary,
    IReadOnlyList<GuidedTourStep> Steps);
