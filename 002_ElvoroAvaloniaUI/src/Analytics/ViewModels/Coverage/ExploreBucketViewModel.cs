/*
 * Holds the card view models for one Explore band, rebuilding them from incoming cards and giving
 * every card the same apply delegate so that any card action reaches the bucket's owner.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.VisualCore.Analytics.Explore;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;

/// <summary>One band of cards in Explore.</summary>
public sealed class ExploreBucketViewModel
{
    private readonly System.Action<ExploreCardTarget> _apply;

    public ExploreBucketViewModel(System.Action<ExploreCardTarget> apply)
    {
        _apply = apply ?? throw new System.ArgumentNullException(nameof(apply));
    }

    public ObservableCollection<ExploreCardVm> Cards { get; } = new();
    public bool HasCards => Cards.Count > 0;

    public void Sync(IReadOnlyList<ExploreCard> cards)
    {
        System.ArgumentNullException.ThrowIfNull(cards);
        // Makes a new ExploreCardVm for each card on every call and passes the list to
        // CollectionSync.SyncInPlace, which updates the bound Cards collection in place.
        CollectionSync.SyncInPlace(Cards, [.. cards.Select(card => new ExploreCardVm(card, _apply))]);
    }
}
