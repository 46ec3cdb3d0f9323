using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;

/// <summary>
/// An asset library entry: an image asset or an asset folder.
/// </summary>
public interface IAssetExplore : IExplore, IUnique, IName
{
}
