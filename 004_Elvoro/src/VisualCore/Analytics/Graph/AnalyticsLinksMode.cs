/*
 * Chooses which of four kinds of link the analytics graph shows.
 */
namespace Elvoro.VisualCore.Analytics.Graph;

public enum AnalyticsLinksMode
{
    SceneTags,
    RelationshipTags,
    TagLinks,
    NoteLinks,
}
