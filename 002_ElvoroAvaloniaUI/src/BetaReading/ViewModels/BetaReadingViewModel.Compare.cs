/*
 * Builds the comparison and consensus rows for beta-reading feedback. Metric bars average each
 * metric over the buckets of every checked group and drawn timeline, then scale each mean to a
 * fill fraction and flag the extremes. Orphan places collect feedback whose target is no longer
 * available and count it per column. Consensus hotspots take each scene's reader marks, place them
 * against the live scene text (exactly, or through a drift map built from the snapshot text),
 * compute hotspots per scene and rank them across all scenes. The two text helpers at the end
 * phrase caveats from the hotspot and orphan counts.
 */
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Analytics.Consensus;
using Elvoro.Core.Text;
using Elvoro.License.Contracts;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    /// <summary>
    /// Bars are produced group-major: for each checked group, one bar per drawn timeline in the
    /// given order. A metric appears only if at least one group/timeline pair has a mean.
    /// </summary>
    private IReadOnlyList<BetaCompareMetricVm> BuildCompareMetricBars(IReadOnlyList<FeedbackBucket> onComparedTimelines, IReadOnlyList<BetaCompareGroupChoice> checkedGroups, IReadOnlyList<BetaCompareTimelineChoice> drawnTimelines)
    {
        if (checkedGroups.Count == 0 || drawnTimelines.Count == 0)
        {
            return Array.Empty<BetaCompareMetricVm>();
        }

        // Each group's buckets are filtered once, then narrowed to each timeline's story route, so
        // every (group, route) key has an entry even when its list is empty.
        var comparedByGroup = new Dictionary<(Guid GroupId, Guid RouteId), IReadOnlyList<FeedbackBucket>>();
        foreach (BetaCompareGroupChoice groupChoice in checkedGroups)
        {
            IReadOnlyList<FeedbackBucket> groupBuckets = BucketsForGroup(onComparedTimelines, groupChoice.GroupId);
            foreach (BetaCompareTimelineChoice timeline in drawnTimelines)
            {
                comparedByGroup[(groupChoice.GroupId, timeline.StoryRouteId)] =
                    NarrowBuckets(groupBuckets, entry => entry.StoryRouteId == timeline.StoryRouteId);
            }
        }

        // With several timelines the bar annotation names the timeline; with one, it names the
        // group.
        bool showsTimeline = drawnTimelines.Count > 1;
        var metrics = new List<BetaCompareMetricVm>();
        foreach (MetricKey metricKey in _project.LibraryManager.MetricRegistry.Keys.Items)
        {
            Dictionary<(Guid GroupId, Guid RouteId), (double? Value, int Count)> pairStats = comparedByGroup.ToDictionary(pair => pair.Key, pair => DirectScenesMetricMeanOfMeans(pair.Value, metricKey));
            List<double> shown = [.. pairStats.Values.Where(p => p.Value.HasValue).Select(p => p.Value!.Value)];
            if (shown.Count == 0) continue;

            // Extremes are flagged only when at least two pairs have means and those means differ.
            // If every mean is equal, no bar is marked highest or lowest.
            bool hasSpread = shown.Count > 1 && Math.Abs(shown.Max() - shown.Min()) > double.Epsilon;
            double highest = shown.Max(), lowest = shown.Min();
            string scaleText = $"{metricKey.Min:0.#} to {metricKey.Max:0.#}";
            List<BetaCompareMetricBarVm> bars = checkedGroups.SelectMany(groupChoice => drawnTimelines.Select(timeline =>
            {
                (double? value, int count) = pairStats[(groupChoice.GroupId, timeline.StoryRouteId)];
                string valueText = value is { } number ? Format(number) : "none tagged";
                string annotation = showsTimeline ? timeline.Name : groupChoice.Name;
                // The Replace drops a comma directly before " in ", so either sentence form reads
                // "value in annotation".
                string meanText = (count == 1
                    ? $"Based on 1 direct-scene reading, {valueText} in {annotation} on a scale of {scaleText}."
                    : "Based on " + BetaFeedbackCountText.DirectSceneMetricReadingsMean(count, valueText, annotation, scaleText) + ".").Replace(", in ", " in ", StringComparison.Ordinal);
                // When there is spread, a pair with zero readings also counts as extreme. Having
                // no value, it cannot be highest, so it ends up flagged lowest.
                bool isExtreme = hasSpread && (count == 0 || (value.HasValue && (Math.Abs(value.Value - highest) < double.Epsilon || Math.Abs(value.Value - lowest) < double.Epsilon)));
                bool isHighest = isExtreme && value.HasValue && Math.Abs(value.Value - highest) < double.Epsilon;
                // Fill example: on a scale of 1 to 5, a mean of 4 gives (4 - 1) / (5 - 1) = 0.75.
                // The result is clamped to 0..1, and it is 0 when there is no mean or the scale
                // has no width.
                return new BetaCompareMetricBarVm(
                    groupChoice.Name,
                    timeline.Name,
                    showsTimeline,
                    value,
                    valueText,
                    count == 1 ? "1 direct-scene reading" : $"{count:N0} direct-scene readings",
                    value is { } mean && metricKey.Max > metricKey.Min ? Math.Clamp((mean - metricKey.Min) / (metricKey.Max - metricKey.Min), 0, 1) : 0,
                    scaleText,
                    HasData: count > 0 && value.HasValue,
                    IsHighest: isHighest,
                    IsLowest: isExtreme && !isHighest);
            })).ToList();
            metrics.Add(new BetaCompareMetricVm(metricKey.Name, scaleText, bars));
        }

        return metrics;
    }
    /// <summary>
    /// Each column is a titled list of buckets, and column index g lines up with the per-column
    /// count array. Only buckets that have entries and whose target is unavailable are gathered.
    /// </summary>
    private IReadOnlyList<BetaCompareOrphanPlaceVm> BuildOrphanPlaces(IReadOnlyList<(string Title, IReadOnlyList<FeedbackBucket> Buckets)> columns)
    {
        if (columns.Count == 0) return Array.Empty<BetaCompareOrphanPlaceVm>();
        var byTargetId = new Dictionary<Guid, (string Title, string StoryPath, Guid ArtifactId, int[] CountsByGroup)>();
        for (int g = 0; g < columns.Count; g++)
        {
            foreach (FeedbackBucket bucket in columns[g].Buckets)
            {
                if (bucket.AllEntries.Count == 0 || bucket.Target.IsAvailable) continue;
                if (!byTargetId.TryGetValue(bucket.Target.TargetId, out var place))
                    byTargetId[bucket.Target.TargetId] = place = (bucket.Target.Title, bucket.Target.StoryPath, bucket.AllEntries.Select(entry => entry.ArtifactId).FirstOrDefault(candidate => candidate != Guid.Empty), new int[columns.Count]);
                place.CountsByGroup[g] += bucket.AllEntries.Count;
            }
        }
        if (byTargetId.Count == 0) return Array.Empty<BetaCompareOrphanPlaceVm>();
        // Counts how many distinct targets share a (title, path) label under OrphanLabelComparer.
        // Labels used by more than one target get a short id so the rows can be told apart.
        var labelSites = new Dictionary<(string Title, string Path), int>(OrphanLabelComparer);
        foreach (var place in byTargetId.Values)
        {
            var label = (place.Title, place.StoryPath);
            labelSites[label] = labelSites.GetValueOrDefault(label) + 1;
        }
        var clashingLabels = labelSites.Where(pair => pair.Value > 1).Select(pair => pair.Key).ToHashSet(OrphanLabelComparer);
        // Sorting by title ignoring case, then by target id, keeps the order stable when titles
        // tie. Chips list only the columns where the count is nonzero.
        return byTargetId.OrderBy(pair => pair.Value.Title, StringComparer.OrdinalIgnoreCase).ThenBy(pair => pair.Key)
            .Select(pair => new BetaCompareOrphanPlaceVm(
                new BetaCompareOrphanRowVm(
                    pair.Value.Title,
                    pair.Value.StoryPath,
                    pair.Value.CountsByGroup.Sum(),
                    BuildOrphanPeekCommand(pair.Value.ArtifactId, pair.Key, pair.Value.Title)),
                [.. columns
                    .Select((column, columnIndex) => (Name: column.Title, Count: pair.Value.CountsByGroup[columnIndex]))
                    .Where(chip => chip.Count > 0)
                    .Select(chip => new BetaCompareOrphanGroupChipVm(chip.Name, chip.Count))],
                clashingLabels.Contains((pair.Value.Title, pair.Value.StoryPath)) ? ShortTargetId(pair.Key) : string.Empty))
            .ToList();
    }

    /// <summary>
    /// Formats the id as "id " plus 32 hex digits and keeps the first 11 characters, that is "id "
    /// and the first 8 hex digits.
    /// </summary>
    private static string ShortTargetId(Guid targetId) => $"id {targetId:N}"[..11];

    /// <summary>
    /// Works only on the non-hidden annotations in scope. Besides the ranked rows, it returns how
    /// many marks could not be placed against current text.
    /// </summary>
    private (IReadOnlyList<BetaConsensusHotspotVm> Hotspots, int OrphanedMarkCount) BuildConsensusHotspots(IReadOnlyList<FeedbackBucket> buckets, IReadOnlySet<Guid> feedbackGroupIds)
    {
        IReadOnlyList<BetaFeedbackReaderAnnotation> marks = ScopedAnnotations(feedbackGroupIds, includeHidden: false);
        if (marks.Count == 0)
        {
            return (Array.Empty<BetaConsensusHotspotVm>(), 0);
        }

        IReadOnlyDictionary<Guid, int> coveredBySceneId = CoveredReadersByScene(buckets);
        IReadOnlyDictionary<Guid, int> sequenceByScene = BuildSequence();
        var rows = new List<(int SequencePosition, PassageHotspot Hotspot, BetaConsensusHotspotVm Row)>();
        int orphanedMarkCount = 0;
        foreach (var sceneGroup in marks.GroupBy(mark => mark.SceneId))
        {
            var currentText = FindLiveSceneText(sceneGroup.Key);
            // A scene with no live text cannot anchor any of its marks, so all of them count as
            // orphaned.
            if (currentText is null)
            {
                orphanedMarkCount += sceneGroup.Count();
                continue;
            }
            // Maps hotspot mark ids back to their annotations. ToDictionary throws if two
            // annotations in one scene share an id.
            var byId = sceneGroup.ToDictionary(annotation => annotation.AnnotationId);
            var (space, orphaned) = BuildConsensusSpace(sceneGroup.Key, [.. sceneGroup], currentText);
            IReadOnlyList<PassageMark> marksInSpace = space;
            orphanedMarkCount += orphaned;
            if (marksInSpace.Count == 0) continue;

            // A scene missing from the coverage map passes 0 covered readers.
            foreach (PassageHotspot hotspot in PassageConsensusCalculator.Compute(marksInSpace, coveredBySceneId.GetValueOrDefault(sceneGroup.Key), ConsensusOptions.Default))
            {
                // Scenes absent from the story sequence get int.MaxValue, so they sort after
                // sequenced scenes.
                rows.Add((sequenceByScene.TryGetValue(sceneGroup.Key, out var position) ? position : int.MaxValue, hotspot, BuildConsensusHotspotRow(hotspot, byId, currentText)));
            }
        }

        // Ranking puts the most readers first, then higher agreement, then more comments.
        // Remaining ties fall back to story order and then to the start offset within the scene.
        var ordered = rows
            .OrderByDescending(row => row.Hotspot.ReaderCount)
            .ThenByDescending(row => row.Hotspot.AgreementShare)
            .ThenByDescending(row => row.Hotspot.CommentCount)
            .ThenBy(row => row.SequencePosition)
            .ThenBy(row => row.Hotspot.Start)
            .Select(row => row.Row)
            .ToList();
        return (ordered, orphanedMarkCount);
    }

    /// <summary>
    /// Each annotation is placed exactly if its excerpt still sits at its recorded offset.
    /// Otherwise it is re-anchored through a drift map from its snapshot text, and if that fails it
    /// is counted as orphaned.
    /// </summary>
    private (IReadOnlyList<PassageMark> Marks, int OrphanedMarkCount) BuildConsensusSpace(Guid sceneId, IReadOnlyList<BetaFeedbackReaderAnnotation> annotations, string currentText)
    {
        var placed = new List<PassageMark>();
        int orphaned = 0;
        var driftBySnapshot = new Dictionary<Guid, ProseDriftMap?>();
        foreach (BetaFeedbackReaderAnnotation annotation in annotations)
        {
            if (IsUnchangedAtItsOwnOffset(annotation, currentText))
            {
                placed.Add(ToPassageMark(annotation, annotation.Start, annotation.Length, isApproximate: false));
                continue;
            }
            // Drift maps are cached per artifact id, and null results are cached too, so a missing
            // snapshot is read only once per scene. An empty artifact id never reads a snapshot
            // and yields null.
            if (!driftBySnapshot.TryGetValue(annotation.ArtifactId, out ProseDriftMap? drift))
            {
                string? snapshotText = annotation.ArtifactId == Guid.Empty ? null : ReadSnapshotSceneText(annotation.ArtifactId, sceneId);
                drift = snapshotText is null ? null : ProseDriftMap.Build(snapshotText, currentText);
                driftBySnapshot[annotation.ArtifactId] = drift;
            }
            if (drift is null)
            {
                orphaned++;
                continue;
            }
            // An anchor that cannot be placed is orphaned. One placed at the approximate tier is
            // kept but marked approximate, which feeds the hotspot caveat.
            ProseAnchor anchor = drift.Anchor(annotation.Start, annotation.Length, annotation.Excerpt);
            if (!anchor.IsPlaced)
            {
                orphaned++;
                continue;
            }
            placed.Add(ToPassageMark(annotation, anchor.Start, anchor.Length, anchor.Tier == ProseAnchorTier.Approximate));
        }
        return (placed, orphaned);
    }

    /// <summary>
    /// The bounds checks run before Substring so it cannot throw. Zero-length marks never qualify
    /// and always go through the drift path.
    /// </summary>
    private static bool IsUnchangedAtItsOwnOffset(BetaFeedbackReaderAnnotation annotation, string currentText)
        => annotation.Length > 0
           && annotation.Start >= 0
           && annotation.Start + annotation.Length <= currentText.Length
           && string.Equals(currentText.Substring(annotation.Start, annotation.Length), annotation.Excerpt, StringComparison.Ordinal);

    /// <summary>
    /// The reader name serves as the reader key. The reaction code is null unless the reaction is
    /// stamped.
    /// </summary>
    private static PassageMark ToPassageMark(BetaFeedbackReaderAnnotation annotation, int start, int length, bool isApproximate)
        => new(
            MarkId: annotation.AnnotationId,
            ReaderKey: annotation.ReaderName,
            Start: start,
            Length: length,
            ReactionCode: annotation.Reaction.IsStamped() ? (int)annotation.Reaction : null,
            HasComment: annotation.HasComment,
            IsApproximate: isApproximate);

    /// <summary>
    /// Requires the hotspot to hold at least one mark id, each present in byId. The first member
    /// supplies the scene for the target lookup and the peek command.
    /// </summary>
    private BetaConsensusHotspotVm BuildConsensusHotspotRow(PassageHotspot hotspot, IReadOnlyDictionary<Guid, BetaFeedbackReaderAnnotation> byId, string currentText)
    {
        var members = hotspot.MarkIds.Select(markId => byId[markId]).ToList();
        BetaFeedbackTargetDescriptor descriptor = _targetCatalog.Find(_project.ActiveWorkspaceId, members[0].SceneId, BetaFeedbackTargetKind.Scene);
        string excerpt = Excerpt(currentText, hotspot.Start, hotspot.Length);
        return new BetaConsensusHotspotVm(
            CreateTargetResult(descriptor),
            hotspot.ReaderCount,
            hotspot.CoveredReaderCount,
            excerpt,
            BetaFeedbackCountText.CommentsAndReactions(hotspot.CommentCount, members.Count(mark => mark.Reaction.IsStamped())),
            ConsensusCaveat(hotspot),
            BuildAnnotationPeekCommand(members[0]),
            [.. members.Select(BuildAnnotationRow)]);
    }

    /// <summary>
    /// Empty when no reader in the hotspot was placed approximately. Otherwise the wording switches
    /// between singular and plural on the count.
    /// </summary>
    private static string ConsensusCaveat(PassageHotspot hotspot)
    {
        if (!hotspot.HasApproximateReaders) return string.Empty;
        return hotspot.ApproximateReaderCount == 1
            ? "1 of these marks was re-placed after the text changed, so its position is a best effort."
            : $"{hotspot.ApproximateReaderCount:N0} of these marks were re-placed after the text changed, " +
              "so their positions are a best effort.";
    }

    /// <summary>
    /// No note is given when there are no hotspots, even if marks were orphaned, or when nothing
    /// was orphaned.
    /// </summary>
    private static string ConsensusPlacementNote(IReadOnlyList<BetaConsensusHotspotVm> hotspots, int orphanedMarkCount)
    {
        if (hotspots.Count == 0 || orphanedMarkCount == 0) return string.Empty;
        return orphanedMarkCount == 1
            ? "1 marked passage could not be placed against the current text, so it joins no reading here. It is still listed on the Comments page."
            : $"{orphanedMarkCount:N0} marked passages could not be placed against the current text, so they " +
              "join no reading here. They are still listed on the Comments page.";
    }
}
