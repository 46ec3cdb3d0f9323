/*
 * Names the six analytics panes that a target can point to.
 */
namespace Elvoro.VisualCore.Analytics;

public enum PaneTarget
{
    Links,
    Arcs,
    Presence,
    Path,
    Details,
    Manuscript,
}
