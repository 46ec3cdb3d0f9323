using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.VisualCore.Analytics.Explore;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;

/// <summary>
/// One suggested thing to do in Explore. Carries the title, subheading, and evidence as the
/// card wrote them, plus the <b>explanation</b> and glyph for the card's kind.
/// </summary>
public sealed partial class ExploreCardVm : ObservableObject
{
    public ExploreCardVm(ExploreCard card, System.Action<ExploreCardTarget> apply)
    {
        System.ArgumentNullException.ThrowIfNull(card);
        System.ArgumentNullException.ThrowIfNull(apply);

        Title = card.Title;
        Subheading = card.Subheading;
        Evidence = card.Evidence;
        Explanation = ExploreCardKindDisplay.Explanation(card.Kind);
        Glyph = ExploreCardKindDisplay.Glyph(card.Kind);

        ApplyCommand = new RelayCommand(() => apply(card.Target));

        // Built once for every follow-up; collapsing only trims this list and never rebuilds the
        // view models, so commands stay the same instances.
        AllFollowUps = [.. card.FollowUps.Select(action => new ExploreFollowUpVm(action, apply))];
        // The collapsed count comes from the card's own visible list rather than being recomputed
        // here, so this view and the card agree on what shows first.
        CollapsedFollowUpCount = card.VisibleFollowUps.Count;
        // Taken from the card as given, not derived from AllFollowUps minus the collapsed count;
        // the toggle's visibility follows this value alone.
        HiddenFollowUpCount = card.HiddenFollowUpCount;
        MoreFollowUpsLabel = card.FollowUpOverflowLabel;
    }

    public string Title { get; }
    public string Subheading { get; }
    public string Evidence { get; }

    /// <summary>What this kind of suggestion is. Distinct from <see cref="Evidence"/>.</summary>
    public string Explanation { get; }

    public string Glyph { get; }
    public RelayCommand ApplyCommand { get; }

    /// <summary>
    /// Every suggested next step in <see cref="ExploreCard.FollowUps"/> order, loaded once.
    /// </summary>
    public IReadOnlyList<ExploreFollowUpVm> AllFollowUps { get; }

    /// <summary>How many of <see cref="AllFollowUps"/> show before the user asks for the rest.</summary>
    public int CollapsedFollowUpCount { get; }

    public int HiddenFollowUpCount { get; }

    /// <summary>The follow-ups currently in play: the first <see cref="CollapsedFollowUpCount"/>
    /// while collapsed, all of <see cref="AllFollowUps"/> while expanded. Change notifications
    /// follow <see cref="AreFollowUpsExpanded"/> via <c>NotifyPropertyChangedFor</c>.</summary>
    public IReadOnlyList<ExploreFollowUpVm> FollowUps =>
        AreFollowUpsExpanded ? AllFollowUps : [.. AllFollowUps.Take(CollapsedFollowUpCount)];

    public bool HasFollowUps => AllFollowUps.Count > 0;
    /// <summary>
    /// Private because views see it only through FollowUpToggleLabel, which swaps it for "Show
    /// fewer" while expanded.
    /// </summary>
    private string MoreFollowUpsLabel { get; }

    public string FollowUpToggleLabel => AreFollowUpsExpanded ? "Show fewer" : MoreFollowUpsLabel;

    /// <summary>Whether there are more suggestions behind <see cref="ToggleFollowUpsCommand"/>.
    /// False when the block already showed all of them, so the toggle never appears for nothing.</summary>
    public bool HasFollowUpOverflow => HiddenFollowUpCount > 0;

    /// <summary>
    /// Starts collapsed. The two NotifyPropertyChangedFor attributes are what refresh FollowUps and
    /// the toggle label; a new property derived from this flag needs its own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FollowUps))]
    [NotifyPropertyChangedFor(nameof(FollowUpToggleLabel))]
    private bool _areFollowUpsExpanded;

    [RelayCommand]
    private void ToggleFollowUps() => AreFollowUpsExpanded = !AreFollowUpsExpanded;
}
