/*
 * Contract for a trait-key item that can deep-clone itself. The generic form's new CloneDeep
 * returns the implementing class itself rather than the base interface.
 */
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;

public interface ITraitKeyItem : IExplore, IUnique, IName
{
    ITraitKeyItem CloneDeep();
}

public interface ITraitKeyItem<TSelf> : ITraitKeyItem, IDeepCloneable<TSelf>
    where TSelf : class, ITraitKeyItem<TSelf>
{
    new TSelf CloneDeep();
}
