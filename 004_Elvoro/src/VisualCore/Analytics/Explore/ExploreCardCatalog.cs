/*
 * Turns precomputed analytics facts from ExploreCardInputs into an ordered list of Explore prompt
 * cards. Each card has a title, a detail line, a navigation target and sometimes follow-up
 * actions. Build calls one builder per card kind in a fixed order, and a builder returns null or
 * an empty list when its facts are missing, so only cards with something to show reach the result.
 * Ranked builders filter candidates, sort them with fixed tie-breaks, use the first as the
 * headline and turn the rest into actions on the same pane with a different focus. Layered
 * builders emit one card per aggregation depth, and small shared helpers format counts, plurals,
 * signed numbers and fallback names.
 */
using System.Collections.Immutable;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Graph;

namespace Elvoro.VisualCore.Analytics.Explore;

/// <summary>
/// Builds Explore prompt cards from already resolved semantic facts.  The
/// catalog deliberately owns the prewritten finding language, while each card
/// carries a typed Analytics intent — display code may narrate around it,
/// but not the decision about which comparison is interesting.
/// </summary>
public static class ExploreCardCatalog
{
    public const int MaxExploreEndingRoutes = 8;
    /// <summary>
    /// MetricTurn drops any metric fact whose ValueCount is below this, so a metric with a single
    /// recorded value never becomes a candidate.
    /// </summary>
    public const int MinimumMetricValuesForTurn = 2;
    /// <summary>
    /// Used as the tier noun when the headline section of a layer has no authored layer name, and
    /// pluralized for the lowercased action label passed as the card's last argument.
    /// </summary>
    private const string UnnamedFolderTierNoun = "folder";

    public static IReadOnlyList<ExploreCard> Build(ExploreCardInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Sized to the number of card kinds, but the layered builders can add several cards each,
        // so this is only an initial capacity and the list grows as needed.
        var cards = new List<ExploreCard>(Enum.GetValues<ExploreCardKind>().Length);
        // The order of these calls is the order in which cards appear in the returned list.
        Add(cards, RelationshipTags(inputs));
        Add(cards, TagPresence(inputs));
        Add(cards, TraitLinks(inputs));
        // Layered builders return zero or more cards, one per aggregation depth, so they are
        // appended whole rather than through Add.
        cards.AddRange(CharactersLocations(inputs));
        Add(cards, ThreadAcrossEndings(inputs));
        Add(cards, MainCast(inputs));
        Add(cards, MostDifferentEndings(inputs));
        cards.AddRange(DraftShape(inputs));
        Add(cards, MetricTurn(inputs));
        Add(cards,CharacterTurn(inputs));
        Add(cards, RelationshipReversal(inputs));
        return cards;
    }

    private static ExploreCard? RelationshipTags(ExploreCardInputs inputs) {
        // A missing summary falls back to the default value, whose zero counts trip the guard
        // below and yield no card.
        var summary = inputs.LibrarySummary ?? default;
        if (summary.RelationshipCount == 0 || summary.RelationshipTagCount == 0) return null;
        // The title prefix comes from the resolver's Display for this exact target, so pane naming
        // is decided there rather than in this catalog.
        var target = new ExploreCardTarget(PaneTarget.Links, LinksMode: AnalyticsLinksMode.RelationshipTags);
        return new ExploreCard(ExploreCardKind.RelationshipTags,
            $"{AnalyticsDestinationResolver.ForExploreCard(target).Display} ▸ Relationships · Whole draft",
            $"{Count(summary.RelationshipCount, "relationship")} across {Count(summary.RelationshipTagCount, "Tag")}",
            target);
    }

    private static ExploreCard? TagPresence(ExploreCardInputs inputs) {
        var summary = inputs.LibrarySummary ?? default;
        // Both counts must be non-zero, so a draft with tags but no tagged scenes gets no presence
        // card.
        if (summary.AppearingTagCount == 0 || summary.TaggedSceneCount == 0) return null;
        var target = new ExploreCardTarget(PaneTarget.Presence);
        return new ExploreCard(ExploreCardKind.TagPresence,
            $"{AnalyticsDestinationResolver.ForExploreCard(target).Display} ▸ All Tags · Whole draft",
            $"{Count(summary.AppearingTagCount, "Tag")} across {Count(summary.TaggedSceneCount, "scene")}", target);
    }

    private static ExploreCard? TraitLinks(ExploreCardInputs inputs) {
        var summary = inputs.LibrarySummary ?? default;
        if (summary.TraitLinkCount == 0 || summary.TraitKeyCount == 0) return null;
        // An explicit lens entity wins, then the first trait key, then an empty list. For example,
        // with no lens id and TraitKeyIds [k1, k2], the target carries [k1].
        var lensIds = summary.TraitLensEntityId is { } lensId
            ? ImmutableArray.Create(lensId)
            : summary.TraitKeyIds.IsDefaultOrEmpty ? ImmutableArray<Guid>.Empty : [summary.TraitKeyIds[0]];
        var target = new ExploreCardTarget(PaneTarget.Links, LinksMode: AnalyticsLinksMode.TagLinks, TraitLensEntityIds: lensIds);
        // An empty lens label shows the whole-draft scope. The Length check assumes the label is
        // non-null once the counts are non-zero.
        string lens = summary.TraitLensLabel.Length == 0 ? "Whole draft" : summary.TraitLensLabel;
        // A lens link count of zero falls back to the whole draft. For example, TraitLinkCount 12
        // with TraitLensLinkCount 0 reads "12 links".
        int linkCount = summary.TraitLensLinkCount == 0 ? summary.TraitLinkCount : summary.TraitLensLinkCount;
        // When no lens key count is given, the trait count falls back to the whole-draft key count.
        // The guard above makes TraitKeyCount at least 1, so Max always gives TraitKeyCount here.
        int keyCount = summary.TraitLensKeyCount == 0 ? Math.Max(summary.TraitKeyCount, 1) : summary.TraitLensKeyCount;
        return new ExploreCard(ExploreCardKind.TraitLinks,
            $"{AnalyticsDestinationResolver.ForExploreCard(target).Display} ▸ Trait links · {lens}",
            $"{Count(linkCount, "link")} across {Count(keyCount, "trait")}", target);
    }

    /// <summary>
    /// Null means a builder found nothing to show, so it adds no card.
    /// </summary>
    private static void Add(ICollection<ExploreCard> cards, ExploreCard? card) {
        if (card is not null) cards.Add(card);
    }

    /// <summary>
    /// Drops negative depths, groups sections by depth and keeps only layers where at least one
    /// section has characters, locations and pairs. The layers are then ordered by ascending depth,
    /// and each one becomes one card.
    /// </summary>
    private static IReadOnlyList<ExploreCard> CharactersLocations(ExploreCardInputs inputs) {
        // Both type ids are required because they become the primary and secondary tag types of
        // the Links target.
        if (inputs.CharacterTypeId is not { } characterTypeId || inputs.LocationTypeId is not { } locationTypeId)
            return [];
        // Characters × Locations draws on the Plan graph's scene-tag links.
        return inputs.Sections
            .Where(section => section.AggregationDepth >= 0)
            .GroupBy(section => section.AggregationDepth)
            .Where(layer => layer.Any(section =>
                section.CharacterCount > 0 && section.LocationCount > 0 && section.PairCount > 0))
            .OrderBy(layer => layer.Key)
            .Select(layer => CharactersLocationsLayer(layer, characterTypeId, locationTypeId))
            .ToArray();
    }

    /// <summary>
    /// Builds one card for a single depth layer. Sections are ranked by PairCount, highest first,
    /// with ties broken by FolderOrder.
    /// </summary>
    private static ExploreCard CharactersLocationsLayer(
        IEnumerable<ExploreSectionFact> layer, Guid characterTypeId, Guid locationTypeId)
    {
        ExploreSectionFact[] ranked = layer
            .OrderByDescending(section => section.PairCount)
            .ThenBy(section => section.FolderOrder)
            .ToArray();
        // Indexing is safe because GroupBy never yields an empty group, so every layer has at
        // least one section.
        ExploreSectionFact densest = ranked[0];
        // Authored layer wording is used as given; any other layer falls
        // back to the generic folder noun.
        string tierNoun = densest.HasAuthoredLayerName && !string.IsNullOrWhiteSpace(densest.LayerLabel)
            ? densest.LayerLabel.Trim()
            : UnnamedFolderTierNoun;
        // For example, "Chapter" becomes "Chapters", while "Acts" stays as it is.
        string tier = Plural(tierNoun);
        // The card and all of its actions share this target, and each action only adds a folder
        // scope.
        var target = new ExploreCardTarget(PaneTarget.Links,
            PrimaryTagTypeId: characterTypeId,
            SecondaryTagTypeId: locationTypeId,
            SourceLayer: AnalyticsInputLayer.Plan,
            LinksMode: AnalyticsLinksMode.SceneTags);
        // The total includes unfiled sections, so it covers the whole layer rather than only the
        // named groups.
        int totalOccurrences = ranked.Sum(section => section.PairCount);
        // Sections with a FolderId count as authored groups, and any section without one adds
        // Unfiled. For example, three filed sections and one unfiled section under "Chapter" read
        // "3 chapters + Unfiled".
        string coverage = LayerCoverage(ranked.Count(section => section.FolderId.HasValue), ranked.Any(section => !section.FolderId.HasValue), tierNoun);
        // A single-section layer gets "all in" wording. With pair counts 7 and 5, the detail reads
        // "12 co-occurrences across 2 chapters · most in X (7)".
        string detail = ranked.Length == 1
            ? $"{totalOccurrences:N0} co-occurrences, all in {NameOrFallback(densest.Label, "one group")}"
            : $"{totalOccurrences:N0} co-occurrences across {coverage} · " +
              $"most in {NameOrFallback(densest.Label, "one group")} ({densest.PairCount:N0})";
        // Actions follow the ranked order and include only sections with a non-empty FolderId.
        // Each action copies the target with ScopeFolderId set, so unfiled sections get no action.
        return new ExploreCard(ExploreCardKind.CharactersLocationsBySection,
            $"{AnalyticsDestinationResolver.ForExploreCard(target).Display} ▸ Characters × Locations by {tierNoun.ToLowerInvariant()} · Whole draft",
            detail, target, ranked
                .Where(section => section.FolderId is { } folderId && folderId != Guid.Empty)
                .Select(section => new ExploreCardAction(
                    NameOrFallback(section.Label, "this group"),
                    target with { ScopeFolderId = section.FolderId }))
                .ToArray(), tier.ToLowerInvariant());
    }

    /// <summary>
    /// Keeps thread facts that have valid, distinct routes and some payoff or appearance
    /// difference. Within each thread tag, it keeps the route pair with the largest payoff
    /// difference, then appearance difference, then span, with ordinal label and id tie-breaks. The
    /// threads are then ranked by the same keys plus name and tag id, so the order does not depend
    /// on input order.
    /// </summary>
    private static ExploreCard? ThreadAcrossEndings(ExploreCardInputs inputs) {
        var candidates = inputs.Threads
            .Where(thread => thread.ThreadTagId != Guid.Empty &&
                             thread.ActiveRouteId != Guid.Empty &&
                             thread.ComparedRouteId != Guid.Empty &&
                             thread.ActiveRouteId != thread.ComparedRouteId &&
                             (thread.PayoffDifference > 0 || thread.AppearanceDifference > 0))
            .GroupBy(thread => thread.ThreadTagId)
            .Select(group => group
                .OrderByDescending(thread => thread.PayoffDifference)
                .ThenByDescending(thread => thread.AppearanceDifference)
                .ThenByDescending(thread => thread.Span)
                .ThenBy(thread => thread.ActiveRouteLabel, StringComparer.Ordinal)
                .ThenBy(thread => thread.ComparedRouteLabel, StringComparer.Ordinal)
                .ThenBy(thread => (thread.ActiveRouteId, thread.ComparedRouteId))
                .First())
            .OrderByDescending(thread => thread.PayoffDifference)
            .ThenByDescending(thread => thread.AppearanceDifference)
            .ThenByDescending(thread => thread.Span)
            .ThenBy(thread => thread.Name, StringComparer.Ordinal)
            .ThenBy(thread => thread.ThreadTagId)
            .ToArray();
        // No thread differs between two valid endings, so there is no card.
        if (candidates.Length == 0) return null;
        // The headline thread drives the title and evidence, and each remaining thread becomes one
        // action.
        var strongest = candidates[0];
        var target = ThreadTarget(strongest);
        return new ExploreCard(ExploreCardKind.ThreadAcrossTwoEndings,
            $"{AnalyticsDestinationResolver.ForExploreCard(target).Display} · {NameOrFallback(strongest.Name, "Untitled thread")} · " +
            $"{NameOrFallback(strongest.ActiveRouteLabel, "Ending A")} vs {NameOrFallback(strongest.ComparedRouteLabel, "Ending B")}",
            ThreadEvidence(strongest, candidates.Length), target,
            candidates.Skip(1)
                .Select(thread => new ExploreCardAction(NameOrFallback(thread.Name, "this thread"), ThreadTarget(thread)))
                .ToArray(), "threads");
    }

    /// <summary>
    /// Opens the Arcs pane focused on the thread tag, with the active and compared routes preset.
    /// </summary>
    private static ExploreCardTarget ThreadTarget(ExploreThreadFact thread) => new(
        PaneTarget.Arcs, FocusTagIds: [thread.ThreadTagId],
        ActiveRouteId: thread.ActiveRouteId, CompareRouteId: thread.ComparedRouteId);

    /// <summary>
    /// Lists only the non-zero differences. Every candidate has at least one, so the text is never
    /// just "differ". For example, payoff 2 and appearance 0 gives "2 payoffs differ".
    /// </summary>
    private static string ThreadEvidence(ExploreThreadFact thread, int candidateCount) {
        var differences = new List<string>(2);
        if (thread.PayoffDifference > 0) differences.Add(Count(thread.PayoffDifference, "payoff"));
        if (thread.AppearanceDifference > 0) differences.Add(Count(thread.AppearanceDifference, "appearance"));
        string differenceText = string.Join(", ", differences) + " differ";
        // A lone candidate shows its 1-based section span, so FirstSection 0 and LastSection 4
        // read "sections 1–5". Otherwise the text reports how many threads were compared.
        return candidateCount == 1
            ? $"{differenceText} · sections {thread.FirstSection + 1}–{thread.LastSection + 1}"
            : $"{differenceText} · widest split of {candidateCount} threads";
    }

    /// <summary>
    /// Needs a character type and at least one character appearance. This card does no ranking of
    /// its own and uses fixed detail text.
    /// </summary>
    private static ExploreCard? MainCast(ExploreCardInputs inputs) {
        if (inputs.CharacterTypeId is not { } characterTypeId || !inputs.HasCharacterAppearance)
            return null;
        var target = new ExploreCardTarget(PaneTarget.Presence, PrimaryTagTypeId: characterTypeId);
        return new ExploreCard(ExploreCardKind.MainCastByScene,
            $"{AnalyticsDestinationResolver.ForExploreCard(target).Display} ▸ Characters · Whole draft",
            "Ranked by scene count", target);
    }

    /// <summary>
    /// Keeps ending pairs with valid, distinct routes and a positive total, sorted by total
    /// descending, then ordinal labels, then route ids.
    /// </summary>
    private static ExploreCard? MostDifferentEndings(ExploreCardInputs inputs) {
        var candidates = inputs.EndingDifferences
            .Where(difference => difference.ActiveRouteId != Guid.Empty &&
                                 difference.ComparedRouteId != Guid.Empty &&
                                 difference.ActiveRouteId != difference.ComparedRouteId &&
                                 difference.Differences.Total > 0)
            .OrderByDescending(difference => difference.Differences.Total)
            .ThenBy(difference => difference.ActiveLabel, StringComparer.Ordinal)
            .ThenBy(difference => difference.ComparedLabel, StringComparer.Ordinal)
            .ThenBy(difference => (difference.ActiveRouteId, difference.ComparedRouteId))
            .ToArray();
        if (candidates.Length == 0) return null;
        var strongest = candidates[0];
        var target = EndingTarget(strongest);
        var counts = strongest.Differences;
        // Shows the three category counts next to the total exactly as supplied in the fact.
        string detail = $"{counts.Total:N0} differences · {counts.OutcomeDifferences:N0} outcomes, " +
            $"{counts.FortuneDifferences:N0} character totals, {counts.RelationshipDifferences:N0} relationships";
        // With several candidates the detail notes how many pairs were compared, and each
        // non-headline pair becomes an action with its own facet.
        return new ExploreCard(ExploreCardKind.CompareMostDifferentEndings,
            $"{AnalyticsDestinationResolver.ForExploreCard(target).Display} · " +
            $"{NameOrFallback(strongest.ActiveLabel, "Ending A")} vs {NameOrFallback(strongest.ComparedLabel, "Ending B")}",
            candidates.Length == 1 ? detail : $"{detail} · widest of {candidates.Length} ending pairs", target,
            candidates.Skip(1)
                .Select(value => new ExploreCardAction(
                    NameOrFallback(value.ActiveLabel, "Ending A") + " vs " + NameOrFallback(value.ComparedLabel, "Ending B"),
                    EndingTarget(value)))
                .ToArray(), "ending pairs");
    }

    /// <summary>
    /// Opens the Path pane comparing the two routes, on the results facet with the most
    /// differences.
    /// </summary>
    private static ExploreCardTarget EndingTarget(ExploreEndingDifferenceFact fact) => new(
        PaneTarget.Path,
        ActiveRouteId: fact.ActiveRouteId,
        CompareRouteId: fact.ComparedRouteId,
        ResultsFacet: WinningFacet(fact.Differences));

    /// <summary>
    /// Ties go to the earlier facet in the order Consequences, Tags, Relationships. For example,
    /// outcome 3, fortune 3 and relationship 1 give Consequences, while outcome 1, fortune 2 and
    /// relationship 2 give Tags.
    /// </summary>
    private static ExploreResultsFacet WinningFacet(EndingDifferenceCounts differences) {
        if (differences.OutcomeDifferences >= differences.FortuneDifferences &&
            differences.OutcomeDifferences >= differences.RelationshipDifferences)
            return ExploreResultsFacet.Consequences;
        return differences.FortuneDifferences >= differences.RelationshipDifferences
            ? ExploreResultsFacet.Tags
            : ExploreResultsFacet.Relationships;
    }

    /// <summary>
    /// Needs a positive manuscript word total. It drops negative depths and facts with no scenes,
    /// keeps layers that have some words, and emits one card per depth in ascending order.
    /// </summary>
    private static IReadOnlyList<ExploreCard> DraftShape(ExploreCardInputs inputs) {
        if (inputs.TotalManuscriptWords <= 0) return [];
        return inputs.DraftShapes
            .Where(value => value.AggregationDepth >= 0 && value.SceneCount > 0)
            .GroupBy(value => value.AggregationDepth)
            .Where(layer => layer.Any(value => value.WordCount > 0))
            .OrderBy(layer => layer.Key)
            .Select(DraftShapeLayer)
            .ToArray();
    }

    /// <summary>
    /// Ranks spans by WordCount, highest first, then by ordinal Label, then by FolderId. The first
    /// span names the longest in the detail.
    /// </summary>
    private static ExploreCard DraftShapeLayer(IEnumerable<ExploreDraftShapeFact> layer) {
        ExploreDraftShapeFact[] ranked = layer
            .OrderByDescending(value => value.WordCount)
            .ThenBy(value => value.Label, StringComparer.Ordinal)
            .ThenBy(value => value.FolderId)
            .ToArray();
        ExploreDraftShapeFact longest = ranked[0];
        int depth = longest.AggregationDepth;
        // Authored layer wording only when it exists; everything else is
        // the generic folder noun.
        string tierNoun = longest.HasAuthoredLayerName && !string.IsNullOrWhiteSpace(longest.LayerLabel)
            ? longest.LayerLabel.Trim()
            : UnnamedFolderTierNoun;
        string tier = Plural(tierNoun);
        // The card opens the whole layer as a bar chart. The actions below instead scope to one
        // folder with depth -1 and no bar chart.
        var target = new ExploreCardTarget(PaneTarget.Manuscript, AggregationDepth: depth, UseBarChart: true);
        // Same partition wording as the Characters × Locations card, for example "4 chapters +
        // Unfiled".
        string coverage = LayerCoverage(ranked.Count(value => value.FolderId.HasValue), ranked.Any(value => !value.FolderId.HasValue), tierNoun);
        return new ExploreCard(ExploreCardKind.DraftShapeByChapter,
            $"{AnalyticsDestinationResolver.ForExploreCard(target).Display} · by {tierNoun.ToLowerInvariant()} · Whole draft",
            $"{ranked.Sum(value => value.WordCount):N0} words across {coverage} · " +
            $"longest {NameOrFallback(longest.Label, "the first")} ({longest.WordCount:N0})", target,
            ranked.Where(value => value.FolderId is { } folderId && folderId != Guid.Empty)
                .Select(value => new ExploreCardAction(
                    NameOrFallback(value.Label, "this span"),
                    target with { ScopeFolderId = value.FolderId, AggregationDepth = -1, UseBarChart = false }))
                .ToArray(), tier.ToLowerInvariant());
    }

    /// <summary>
    /// Zero authored groups with unfiled content reads "Unfiled", two groups and nothing unfiled
    /// reads "2 chapters", and zero groups with nothing unfiled reads "0 folders" under the
    /// fallback noun.
    /// </summary>
    private static string LayerCoverage(int authoredGroupCount, bool hasUnfiled, string tierNoun)
    {
        string groups = Count(authoredGroupCount, tierNoun).ToLowerInvariant();
        // Names the full partition: the authored groups, plus Unfiled when
        // some of the draft sits outside any group.
        if (!hasUnfiled) return groups;
        return authoredGroupCount == 0 ? "Unfiled" : groups + " + Unfiled";
    }

    /// <summary>
    /// Ranks metric facts by absolute change, highest first, then by ordinal name and key id. A
    /// negative change can therefore lead if it is the largest in size.
    /// </summary>
    private static ExploreCard? MetricTurn(ExploreCardInputs inputs) {
        var candidates = inputs.MetricTurns
            .Where(value => value.MetricKeyId != Guid.Empty && value.ValueCount >= MinimumMetricValuesForTurn)
            .OrderByDescending(value => Math.Abs(value.Change))
            .ThenBy(value => value.MetricName, StringComparer.Ordinal)
            .ThenBy(value => value.MetricKeyId)
            .ToArray();
        if (candidates.Length == 0) return null;
        var strongest = candidates[0];
        var target = new ExploreCardTarget(PaneTarget.Arcs, MetricKeyId: strongest.MetricKeyId);
        // Several facts may share a metric key, so the count is of distinct keys rather than
        // candidates.
        int totalMetrics = candidates.Select(value => value.MetricKeyId).Distinct().Count();
        return new ExploreCard(ExploreCardKind.StrongestMetricTurn,
            $"{AnalyticsDestinationResolver.ForExploreCard(target).Display} · {NameOrFallback(strongest.MetricName, "Untitled metric")} · " +
            $"{NameOrFallback(strongest.PreviousSceneTitle, "scene")} → {NameOrFallback(strongest.SceneTitle, "scene")}",
            totalMetrics == 1 ? $"{Signed(strongest.Change)} · its largest adjacent change"
                              : $"{Signed(strongest.Change)} · largest adjacent change of {totalMetrics} metrics",
            target,
            DistinctBy(candidates.Skip(1), value => value.MetricKeyId, strongest.MetricKeyId)
                .Select(value => new ExploreCardAction(
                    NameOrFallback(value.MetricName, "this metric"),
                    new ExploreCardTarget(PaneTarget.Arcs, MetricKeyId: value.MetricKeyId)))
                .ToArray(), "metrics");
    }

    /// <summary>
    /// Within each character tag, keeps the fact with the largest absolute change, with the earlier
    /// scene winning a tie. The characters are then ranked by absolute change, name and tag id.
    /// </summary>
    private static ExploreCard? CharacterTurn(ExploreCardInputs inputs) {
        var candidates = inputs.FortuneTurns
            .Where(value => value.TagId != Guid.Empty && value.Change != 0)
            .GroupBy(value => value.TagId)
            .Select(group => group
                .OrderByDescending(value => Math.Abs(value.Change))
                .ThenBy(value => value.SceneIndex)
                .First())
            .OrderByDescending(value => Math.Abs(value.Change))
            .ThenBy(value => value.Name, StringComparer.Ordinal)
            .ThenBy(value => value.TagId)
            .ToArray();
        if (candidates.Length == 0) return null;
        var strongest = candidates[0];
        // Focuses the Arcs pane on the headline character only. Each action builds the same kind
        // of target for its own character.
        var target = new ExploreCardTarget(PaneTarget.Arcs,
            FocusTagIds: [strongest.TagId]);
        return new ExploreCard(ExploreCardKind.StrongestCharacterTurn,
            AnalyticsDestinationResolver.ForExploreCard(target).Display + " · " +
            NameOrFallback(strongest.Name, "Untitled character") + " · " +
            NameOrFallback(strongest.SceneTitle, "one scene"),
            candidates.Length == 1 ? $"{Signed(strongest.Change)} · their largest authored fortune change"
                                   : $"{Signed(strongest.Change)} · largest fortune change of {candidates.Length} characters",
            target, candidates.Skip(1)
                .Select(value => new ExploreCardAction(NameOrFallback(value.Name, "this character"),
                    new ExploreCardTarget(PaneTarget.Arcs,
                        FocusTagIds: [value.TagId])))
                .ToArray(), "characters");
    }


    /// <summary>
    /// Keeps reversals that have both tags and a positive strength, ranked by strength, then
    /// ordinal label, then source and target tag ids. Every remaining candidate becomes an action.
    /// </summary>
    private static ExploreCard? RelationshipReversal(ExploreCardInputs inputs) {
        var candidates = inputs.RelationshipReversals
            .Where(value => value.SourceTagId != Guid.Empty && value.TargetTagId != Guid.Empty && value.StrengthAtFlip > 0)
            .OrderByDescending(value => value.StrengthAtFlip)
            .ThenBy(value => value.Label, StringComparer.Ordinal)
            .ThenBy(value => (value.SourceTagId, value.TargetTagId))
            .ToArray();
        if (candidates.Length == 0) return null;
        var strongest = candidates[0];
        var target = ReversalTarget(strongest);
        return new ExploreCard(ExploreCardKind.RelationshipReversal,
            AnalyticsDestinationResolver.ForExploreCard(target).Display + " · " +
            NameOrFallback(strongest.Label, "Relationship") + " · " +
            NameOrFallback(strongest.SceneTitle, "one scene"),
            candidates.Length == 1 ? $"Sign flips at strength {strongest.StrengthAtFlip:N0}"
                                   : $"Sign flips at strength {strongest.StrengthAtFlip:N0} · " +
                                     $"strongest of {candidates.Length} reversals",
            target, candidates.Skip(1)
                .Select(value => new ExploreCardAction(NameOrFallback(value.Label, "this relationship"), ReversalTarget(value)))
                .ToArray(), "relationships");
    }

    /// <summary>
    /// Opens the Arcs pane on the directed relationship from the source tag to the target tag.
    /// </summary>
    private static ExploreCardTarget ReversalTarget(ExploreRelationshipReversalFact fact) => new(
        PaneTarget.Arcs, RelationshipFromTagId: fact.SourceTagId, RelationshipToTagId: fact.TargetTagId);

    /// <summary>
    /// The set is seeded with the excluded key, so that key never yields. Add returns false on a
    /// repeat, which keeps only the first item per key, and items are produced lazily in source
    /// order.
    /// </summary>
    private static IEnumerable<TSource> DistinctBy<TSource>(IEnumerable<TSource> source, Func<TSource, Guid> key, Guid excluded) {
        var seen = new HashSet<Guid> { excluded };
        foreach (var value in source) if (seen.Add(key(value))) yield return value;
    }

    /// <summary>
    /// Only checks for a trailing s in either case. For example, "Scene" becomes "Scenes" and
    /// "Acts" is unchanged.
    /// </summary>
    private static string Plural(string noun) => noun.EndsWith('s') || noun.EndsWith('S') ? noun : noun + "s";

    /// <summary>
    /// For example, 1 gives "1 scene", and 0 or 3 give "0 scenes" or "3 scenes".
    /// </summary>
    private static string Count(int count, string singularNoun) => $"{count} {(count == 1 ? singularNoun : Plural(singularNoun))}";

    /// <summary>
    /// Null, empty and whitespace-only names all count as missing and get the fallback.
    /// </summary>
    private static string NameOrFallback(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Rounds to at most two decimals and prefixes a plus sign only when the value is positive. For
    /// example, 2.5 gives "+2.5" and -1.256 gives "-1.26".
    /// </summary>
    private static string Signed(double value) => value > 0 ? $"+{value:0.##}" : value.ToString("0.##");
}
