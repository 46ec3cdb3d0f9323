/*
 * Removes several items by id as one group command. It adds one BaseRemoveItemCommand per id, and
 * every child shares this command's track delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Core.CommandCore.Contiguous.BaseContiguous;

public class BaseRemoveCommand<TTrack, TItem> : GroupCommand
    where TTrack : BaseTrack<TTrack, TItem>, IUniqueList<TItem>
    where TItem : class, IUnique
{
    private readonly Func<TTrack> _resolveTrack;
    /// <summary>
    /// The sequence is stored without being materialised. The Select from the second constructor
    /// runs again each time PopulateCommands or the shadow enumerates it.
    /// </summary>
    private readonly IEnumerable<Guid> _itemIds;

    public BaseRemoveCommand(Func<TTrack> resolveTrack, IEnumerable<Guid> itemIds)
    {
        _resolveTrack = resolveTrack;
        _itemIds = itemIds;
    }

    public BaseRemoveCommand(TTrack track, IEnumerable<TItem> items)
        : this(() => track, items.Select(i => i.Id))
    { }

    protected sealed override void PopulateCommands()
    {
        foreach (Guid id in _itemIds)
        {
            // Each id yields its own child, so an id that appears twice produces two removal
            // commands.
            AddCommand(new BaseRemoveItemCommand<TTrack, TItem>(_resolveTrack, id));
        }
    }

    protected override Command CreateShadowCommand()
    {
        TTrack newTrack = _resolveTrack().CloneShallow();
        return new BaseRemoveCommand<TTrack, TItem>(() => newTrack, _itemIds);
    }
}
