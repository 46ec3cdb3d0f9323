using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.AppDomain.FileExplorer.FolderInterfaces;

/// <summary>
/// Collects the items of a folder in call order and builds the folder from them; each concrete
/// builder decides the folder type and its id.
/// </summary>
public abstract class FolderBuilder<TItem> where TItem : class, IExplore
{
    /// <summary>The items added so far, in the order they were added.</summary>
    protected List<TItem> Items { get; } = [];

    protected void AddItem(TItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Items.Add(item);
    }

    /// <summary>A new track over the items added so far.</summary>
    public abstract IdentityTrack<TItem> BuildTrack();

    /// <summary>A new folder over the items added so far.</summary>
    public abstract ExploreFolder<TItem> Build();
}
