using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.Structures.Trees;

/// <summary>
/// Folder node whose children can be explored.
/// </summary>
public interface IFolder : IExplore, IUnique, IName
{
    IEnumerable<IExplore> Items { get; }

    /// <summary>Throws an invalid folder structure for the exploring implementer.</summary>
    void ThrowInvalidFolderStructure();
}

public interface IFolder<TItem> : IFolder, IExplore, IUnique, IName
    where TItem : class, IExplore
{
    /// <summary>
    /// Hides the base Items with the typed track.
    /// </summary>
    new Tracks.IdentityTrack<TItem> Items { get; }
}
