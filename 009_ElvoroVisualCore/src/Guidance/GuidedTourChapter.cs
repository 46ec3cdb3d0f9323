/*
 * Holds one guided-tour chapter: its identifier, title, summary and ordered list of steps, set by
 * the constructor or init accessors.
 */
namespace Elvoro.VisualCore.Guidance;

public sealed record GuidedTourChapter
{
    public GuidedTourChapter(string id, string title, string summary, IReadOnlyList<GuidedTourStep> steps)
    {
        Id = id;
        Title = title;
        Summary = summary;
        Steps = steps;
    }

    public string Id { get; init; }
    public string Title { get; init; }
    public string Summary { get; init; }
    public IReadOnlyList<GuidedTourStep> Steps { get; init; }
}
