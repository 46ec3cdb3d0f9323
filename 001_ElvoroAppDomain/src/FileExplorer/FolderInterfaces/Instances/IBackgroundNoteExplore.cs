using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;

/// <summary>
/// A background note entry: a note or a note folder.
/// </summary>
public interface IBackgroundNoteExplore : IExplore, IUnique, IName
{
}
