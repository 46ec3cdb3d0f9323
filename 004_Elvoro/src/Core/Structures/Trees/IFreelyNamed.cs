namespace Elvoro.Core.Structures.Trees;

/// <summary>
/// Marker for explorer items that may share a name with a sibling; folders skip the name clash
/// check for them.
/// </summary>
public interface IFreelyNamed
{
}
