/*
 * Declares thirteen scene difference categories, valued 0 to 12 in declaration order.
 */
namespace Elvoro.Core.DomainLogic.Scenes;

public enum SceneDifferenceCategory
{
    Manuscript,
    Summary,
    Beats,
    Markers,
    Metrics,
    Tags,
    Notes,
    Outcomes,
    Relationships,
    Status,
    PointOfView,
    OnScreen,
    Metadata
}
