namespace Elvoro.VisualCore.Library.Graph;

/// <summary>
/// Which side of its trait links a tag matched a criterion on.
/// </summary>
public enum TraitLinkMatchDirection
{
    Source,
    Target,
    Both
}
