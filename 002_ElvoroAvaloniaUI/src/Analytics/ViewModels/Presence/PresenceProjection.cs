using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.VisualCore.Analytics.Frequency;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Presence;

/// <summary>
/// A ranked presence/placement view of the received filter's working set: the frequencies,
/// ranked by the current sort key, together with the filter they were computed over.
/// </summary>
internal readonly record struct PresenceRanking(
    AnalysisFilter Filter,
    IReadOnlyList<TagFrequency> Frequencies,
    FrequencySortKey SortKey);

/// <summary>
/// The reconcile path for both the presence/placement heatmap and the frequency list: forces
/// the requested tag kind, clears the `CharactersOnly` flag, and orders frequencies
/// by the selected keys.
/// </summary>
internal static class PresenceProjection
{
    /// <summary>
    /// Presence rebuilds on tag, link, character and scene element mutations.
    /// </summary>
    internal static MutationInterest MutationInterest { get; } = new([
        new MutationClause(
            EntityKinds.Tag,
            ChangeAspects.Metadata | ChangeAspects.Content | ChangeAspects.Structure
                | ChangeAspects.Layout | ChangeAspects.Association),
        new MutationClause(
            EntityKinds.Connection,
            ChangeAspects.Metadata | ChangeAspects.Content | ChangeAspects.Structure
                | ChangeAspects.Layout | ChangeAspects.Association),
        new MutationClause(
            EntityKinds.Trait,
            ChangeAspects.Metadata | ChangeAspects.Content | ChangeAspects.Structure
                | ChangeAspects.Layout | ChangeAspects.Association),
        new MutationClause(
            EntityKinds.Scene | EntityKinds.Annotation,
            ChangeAspects.Metadata | ChangeAspects.Content | ChangeAspects.Structure
                | ChangeAspects.Layout | ChangeAspects.Association)]);

    /// <summary>
    /// Ranks the tag frequencies for the given type under a copy of the filter. The copy restricts
    /// to that type and turns `CharactersOnly` off.
    /// </summary>
    internal static PresenceRanking Build(
        AnalysisService service,
        AnalysisFilter filter,
        TagType tagType,
        FrequencySortKey sortKey)
    {
        // `with` builds a new filter, so the caller's filter is left as it was. The returned
        // ranking carries this copy, so grids built from it match the ranking.
        AnalysisFilter projectionFilter = filter with { RestrictToType = tagType, CharactersOnly = false };
        // The key is descending beat count or scene count. Ties fall back to tag name, compared
        // with the default string comparer. Tags at 5, 5 and 3 scenes named "b", "a" and "c" rank
        // as a, b, c.
        TagFrequency[] ranked = service.TagFrequencies(projectionFilter, tagType)
            .OrderByDescending(frequency => sortKey == FrequencySortKey.BeatCount ? frequency.BeatCount : frequency.SceneCount)
            .ThenBy(frequency => frequency.Tag.Name)
            .ToArray();
        return new PresenceRanking(projectionFilter, ranked, sortKey);
    }
}
