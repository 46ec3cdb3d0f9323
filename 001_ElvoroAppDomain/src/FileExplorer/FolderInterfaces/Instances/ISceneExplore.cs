using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;

/// <summary>
/// A story-position entry: a scene or a scene folder.
/// </summary>
public interface ISceneExplore : IExplore, IUnique, IName
{
}
