/*
 * Builds a copy of a LibraryManager in which every folder tree is duplicated while non-folder
 * items stay the same objects as in the source. The three scene-position trees are rebuilt by
 * recursive SceneFolder calls and installed on a shallow clone through SetScenePositions. The
 * background note tree is rebuilt by NoteFolder, and its top-level items replace the contents of
 * the clone's existing note root.
 */
using System.Linq;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.Commands.AppDomain.Library.Conversion;

internal static class ConversionShadowClone
{
    public static LibraryManager Library(LibraryManager source)
    {
        LibraryManager clone = source.CloneShallow();
        clone.SetScenePositions(
            SceneFolder(source.StoryScenePosition),
            SceneFolder(source.OffScreenScenePosition),
            SceneFolder(source.PotentialScenePosition));
        BackgroundNoteFolder notes = NoteFolder(source.BackgroundNoteRoot);
        clone.BackgroundNoteRoot.Items.RemoveRange(
            clone.BackgroundNoteRoot.Items.Items.ToList());
        clone.BackgroundNoteRoot.Items.AddRange(notes.Items.Items);
        return clone;
    }

    private static SceneFolder SceneFolder(SceneFolder source)
    {
        var clone = new SceneFolder(
            source.Id,
            source.Name,
            TrackFactory.NewIdentityStack<Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ISceneExplore>());
        foreach (var item in source.Items.Items)
        {
            // Only folders are copied, recursively; leaf scene items are added as the same
            // instances, so both trees share them.
            clone.Items.Add(item is SceneFolder folder ? SceneFolder(folder) : item);
        }
        return clone;
    }

    private static BackgroundNoteFolder NoteFolder(BackgroundNoteFolder source)
    {
        var clone = new BackgroundNoteFolder(
            source.Id,
            source.Name,
            TrackFactory.NewIdentityStack<Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.IBackgroundNoteExplore>());
        foreach (var item in source.Items.Items)
        {
            clone.Items.Add(item is BackgroundNoteFolder folder ? NoteFolder(folder) : item);
        }
        return clone;
    }
}
