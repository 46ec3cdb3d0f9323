using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;

/// <summary>
/// A library definition entry: a marker, metric key, outcome or definition folder.
/// </summary>
public interface ILibraryDefinitionExplore : IExplore, IUnique, IName
{
}
