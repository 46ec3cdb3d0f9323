/*
 * Defines the folder node of the Background note explorer tree. Unlike the asset and definition
 * folders it has no kind and no ValidateAdd override, so it adds no restriction of its own on what
 * it holds.
 */
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.AppDomain.Library.Background;

public class BackgroundNoteFolder : ExploreFolder<IBackgroundNoteExplore, BackgroundNoteFolderId>, IBackgroundNoteExplore, IRecyclable
{
    public BackgroundNoteFolder(BackgroundNoteFolderId id, string name, IdentityTrack<IBackgroundNoteExplore>? items)
        : base(id, name, items)
    {
    }

    public BackgroundNoteFolder()
        : this(BackgroundNoteFolderId.New(), string.Empty, TrackFactory.NewIdentityStack<IBackgroundNoteExplore>())
    {
    }

    public BackgroundNoteFolder(string name)
        : this(BackgroundNoteFolderId.New(), name, TrackFactory.NewIdentityStack<IBackgroundNoteExplore>())
    {
    }

    /// <summary>
    /// Wraps the given track under a new id and an empty name. A null track is handed to the base
    /// unchanged.
    /// </summary>
    public BackgroundNoteFolder(IdentityTrack<IBackgroundNoteExplore>? items)
        : this(BackgroundNoteFolderId.New(), string.Empty, items)
    {
    }

    /// <summary>
    /// The copy keeps the same Id as the original. The icon is carried over by CopyIconTo because
    /// no constructor takes it.
    /// </summary>
    public override BackgroundNoteFolder CloneShallow()
    {
        var folder = new BackgroundNoteFolder(Id, Name, Items.CloneShallow());
        CopyIconTo(folder);
        return folder;
    }
}
