/*
 * Models a folder in the tag explorer tree that carries a tag type and refuses tags of any other
 * type. All other add rules come from the base explore folder.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.AppDomain.Library.Tags.TagManager;

public class TagFolder(TagFolderId id, string name, IdentityTrack<ITagExplore> items, TagType type) : ExploreFolder<ITagExplore, TagFolderId>(id, name, items), ITagExplore, IRecyclable
{
    public TagType Type { get; } = type;

    public TagFolder(string name, TagType type) : this(TagFolderId.New(), name, TrackFactory.NewIdentityStack<ITagExplore>(), type) { }

    public override ExploreFolder<ITagExplore> CloneShallow()
    {
        // The clone keeps this folder's Id and Type, so it identifies as the same folder. Only the
        // item track is copied, via its own CloneShallow.
        var clone = new TagFolder(Id, Name, Items.CloneShallow(), Type);
        CopyIconTo(clone);
        return clone;
    }

    public override void ValidateAdd(ExploreFolder<ITagExplore> root, IReadOnlyList<ITagExplore> items)
    {
        // Only BaseTag items are type-checked. Subfolders and other items pass this test and face
        // only the base validation.
        if (items.OfType<BaseTag>().Any(t => !t.Type.Equals(Type)))
            throw new HighLevelValidateException($"Tag folder can only contain tags of the type {Type.Name}.");
        base.ValidateAdd(root, items);
    }
}
