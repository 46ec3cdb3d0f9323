using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.Structures.Trees;

/// <summary>
/// Anything that can sit in an explorer folder tree: a named item with an Id, or a folder.
/// </summary>
public interface IExplore : IUnique, IName
{
}
