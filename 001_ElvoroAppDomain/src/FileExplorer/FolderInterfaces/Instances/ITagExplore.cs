using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;

/// <summary>
/// A library tag entry: a tag or a tag folder.
/// </summary>
public interface ITagExplore : IExplore, IUnique, IName
{
}
