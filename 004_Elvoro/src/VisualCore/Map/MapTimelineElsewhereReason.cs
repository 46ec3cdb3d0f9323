/*
 * Gives the two reasons an item is shown as elsewhere on the map timeline.
 */
namespace Elvoro.VisualCore.Map;

public enum MapTimelineElsewhereReason
{
    UnplacedOnActiveMap,
    OffTheMap,
}
