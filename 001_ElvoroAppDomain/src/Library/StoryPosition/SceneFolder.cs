/*
 * Defines a folder of the story-position scene tree whose items are scene entries or nested
 * folders, built on ExploreFolder with an id, a name and an item track.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.AppDomain.Library.StoryPosition
{
/// <summary>
/// A story-position folder. It holds leaf scenes and nested scene folders in declaration order.
/// </summary>
public class SceneFolder : ExploreFolder<ISceneExplore, SceneFolderId>, ISceneExplore, IRecyclable
{
public SceneFolder(SceneFolderId id, string name, IdentityTrack<ISceneExplore> items)
: base(id, name, items)
{
}

/// <summary>
/// Gives a fresh id, an empty name and a new empty identity stack of items.
/// </summary>
public SceneFolder()
: this(SceneFolderId.New(), string.Empty, TrackFactory.NewIdentityStack<ISceneExplore>())
{
}

public SceneFolder(string name)
: this(SceneFolderId.New(), name, TrackFactory.NewIdentityStack<ISceneExplore>())
{
}

public SceneFolder(IdentityTrack<ISceneExplore> items)
: this(SceneFolderId.New(), string.Empty, items)
{
}

public override SceneFolder CloneShallow()
{
// The copy keeps the same id and name, takes a shallow clone of the item track, and has its icon
// copied after construction.
var copy = new SceneFolder(Id, Name, Items.CloneShallow());
CopyIconTo(copy);
return copy;
}
}
}
