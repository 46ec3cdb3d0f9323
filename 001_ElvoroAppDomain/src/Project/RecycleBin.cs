/*
 * Wraps an identity track of recyclable items together with a set of ids marked for destruction.
 * Marked items are hidden from VisibleItems but stay in the track. Marks are accepted only for ids
 * present in the track. Stale marks are dropped when MarkedForDestructionIds is read or
 * PruneStaleMarks is called.
 */
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Project;

public class RecycleBin : ICloneable<RecycleBin>
{
    private readonly HashSet<Guid> _markedForDestruction;

    public RecycleBin(IdentityTrack<IRecyclable> items)
    {
        _markedForDestruction = [];
        Items = items;
    }

    public RecycleBin()
        : this(TrackFactory.NewIdentityStack<IRecyclable>())
    {
    }

    public IdentityTrack<IRecyclable> Items { get; }

    /// <summary>
    /// Builds a new filtered list on each read, in track order.
    /// </summary>
    public IReadOnlyList<IRecyclable> VisibleItems => Items.Items
        .Where(item => !_markedForDestruction.Contains(item.Id))
        .ToList();

    public IReadOnlyCollection<Guid> MarkedForDestructionIds
    {
        get
        {
            PruneStaleMarks();
            return _markedForDestruction.ToList();
        }
    }

    /// <summary>
    /// Reads the set as it stands, without pruning first.
    /// </summary>
    public bool IsMarkedForDestruction(Guid id)
    {
        return _markedForDestruction.Contains(id);
    }

    public void MarkForDestruction(IEnumerable<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        foreach (Guid id in ids)
        {
            // Ids not in the track are ignored without error, and repeated ids add nothing.
            if (Items.Contains(id))
            {
                _ = _markedForDestruction.Add(id);
            }
        }
    }

    public void PruneStaleMarks()
    {
        if (_markedForDestruction.Count == 0)
        {
            return;
        }

        _ = _markedForDestruction.RemoveWhere(id => !Items.Contains(id));
    }

    public RecycleBin CloneShallow()
    {
        RecycleBin clone = new(Items.CloneShallow());
        // Re-marking through MarkForDestruction copies only the marks whose ids exist in the
        // cloned track.
        clone.MarkForDestruction(_markedForDestruction);
        return clone;
    }
}
