/*
 * Contract for a tag item that can deep-clone itself. The generic form's CloneDeep hides the base
 * one and returns the implementing class, so callers need no cast.
 */
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces.BaseProperties;
namespace Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;

public interface ITagItem : IExplore, IUnique, IName
{
    ITagItem CloneDeep();
}

public interface ITagItem<TSelf> : ITagItem, IDeepCloneable<TSelf>
    where TSelf : class, ITagItem<TSelf>
{
    new TSelf CloneDeep();
}
