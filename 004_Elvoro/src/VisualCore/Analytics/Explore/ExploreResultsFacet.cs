/*
 * Names the three facets of Explore results: tags, relationships and consequences.
 */
namespace Elvoro.VisualCore.Analytics.Explore;

public enum ExploreResultsFacet
{
    Tags,
    Relationships,
    Consequences,
}
