/*
 * A fluent builder that collects traits and trait folders, then wraps them in a new trait folder
 * with a fresh id and checks its structure. The folder overload that takes a configure callback
 * builds the child fully first, including its own structure check. The finished child is then
 * added as a single item, so nesting is assembled from the inside out.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Structures.Tracks;
using Elvoro.AppDomain.Library.Tags.TagItems;

namespace Elvoro.AppDomain.Library.Tags.TagManager;

public class TagFolderBuilder(string name) : FolderBuilder<ITagItem>
{
    private readonly string _name = name;

    public TagFolderBuilder Trait(Trait trait)
    {
        AddItem(trait);
        return this;
    }

    public TagFolderBuilder Trait(TraitKey key) => Trait(new Trait(key));

    public TagFolderBuilder Folder(string folderName) => Folder(new TraitFolder(folderName));

    public TagFolderBuilder Folder(TraitFolder holder)
    {
        AddItem(holder);
        return this;
    }

    public TagFolderBuilder Folder(string folderName, Action<TagFolderBuilder> configure)
    {
        var builder = new TagFolderBuilder(folderName);
        configure(builder);
        // The child's Build runs before it is added, so an invalid subtree throws before the
        // parent is touched.
        return Folder(builder.Build());
    }

    public override IdentityTrack<ITagItem> BuildTrack() =>
        TrackFactory.NewIdentityStack(Items);

    public override TraitFolder Build()
    {
        var folder = new TraitFolder(TraitFolderId.New(), _name, BuildTrack());
        // The check runs on every Build call, after the track is assembled, so a malformed tree
        // throws here.
        folder.ThrowInvalidFolderStructure();
        return folder;
    }
}
