/*
 * Builds the metrics page of the beta-reading view model and the helpers for lost-place comment
 * trees, comment filters and comment column widths. BuildMetricsPage lists the metrics that have
 * scores among the scoped readers and keeps the stored selection. For the results level it then
 * averages scores per bucket into reader, per-reader and per-group curves, and wraps them in a
 * chart whose view state is keyed on scope, level, metric and axis. Targets no longer available
 * are drawn from review-snapshot data. Folder retargeting moves their responses through a history
 * command, then rebuilds the summary and requests a flush. The filter and width setters compare
 * with the current value first, so rebuilding or persisting happens only on a real change.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Analysis.Results.Metrics;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Controls.Arcs;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Commands.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Persistence.ViewerArtifact;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    /// <summary>
    /// Returns null when no registry metric has any score among the scoped readers. It also writes
    /// the chosen metric back to _selectedMetricKeyId as a side effect.
    /// </summary>
    private BetaMetricsPageVm? BuildMetricsPage(IReadOnlyList<FeedbackBucket> buckets, IReadOnlyList<string> scopedReaders)
    {
        // Choices keep the registry's key order and are counted over all given buckets, not only
        // the current level. A count of 1 gives "1 score", and 1234 gives "1,234 scores" under a
        // culture that uses comma grouping.
        List<BetaMetricChoice> choices = _project.LibraryManager.MetricRegistry.Keys.Items
            .Select(key => (MetricKeyId: key.Id, key.Name, Count: CountScoresForMetric(buckets, key.Id.Value, scopedReaders)))
            .Where(metric => metric.Count > 0)
            .Select(metric => new BetaMetricChoice(metric.MetricKeyId.Value, metric.Name,
                metric.Count == 1 ? "1 score" : $"{metric.Count:N0} scores"))
            .ToList();
        // With no scored metric there is nothing to chart, so the caller gets no metrics page.
        if (choices.Count == 0)
        {
            return null;
        }

        // The previously chosen metric stays selected until another is chosen.
        BetaMetricChoice selected = choices.FirstOrDefault(choice => choice.MetricKeyId == _selectedMetricKeyId) ?? choices[0];
        // If the remembered metric has lost all its scores, the first choice is used and stored,
        // so later rebuilds start from it.
        _selectedMetricKeyId = selected.MetricKeyId;

        // Only available targets get an x position on the chart; unavailable buckets at this level
        // are counted separately as missing below.
        IReadOnlyList<FeedbackBucket> buckets0 = BucketsAtLevel(buckets, _resultsLevelKey);
        List<FeedbackBucket> chartBuckets = buckets0.Where(bucket => bucket.Target.IsAvailable).ToList();
        // Whether a reader has scores is checked against all given buckets, not just chartBuckets.
        // A drawn reader can therefore have only null values at this level.
        HashSet<string> drawnReaders = scopedReaders.Where(reader => ReaderHasScoresForMetric(buckets, reader, selected.MetricKeyId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The readers' average in each bucket, over the drawn readers. A bucket without such a score
        // gives null, which leaves a gap in the line rather than a zero.
        List<double?> yourValues = chartBuckets.Select(bucket => AverageScore(bucket.AllEntries, value => drawnReaders.Contains(value.ReaderName), selected.MetricKeyId)).ToList();

        // Anonymised curves, one per reader with scores for this metric.
        List<BetaReaderScoreSeriesVm> readerSeries = scopedReaders.Where(reader => drawnReaders.Contains(reader))
            .Select(reader => new BetaReaderScoreSeriesVm(AnonymousReaderName(reader), BetaReaderPalette.ColorFor(reader),
                chartBuckets.Select(bucket => AverageScore(bucket.AllEntries, value => value.ReaderName == reader, selected.MetricKeyId)).ToList()))
            .ToList();

        // One aggregate curve per enabled grouping, overlaid. At least two selected groupings
        // required; otherwise the overlay is absent.
        List<BetaResultsGroupChoice> enabledGroups = ResultsGroupChoices.Where(choice => choice.IsEnabled && choice.IsChecked).ToList();
        // Group colours come from the position in the enabled list, so three checked groups use
        // ColorFor(0), ColorFor(1) and ColorFor(2) whatever their ids.
        IReadOnlyList<BetaMetricGroupSeriesVm> groupSeries = enabledGroups.Count > 1
            ? enabledGroups.Select((choice, index) => new BetaMetricGroupSeriesVm(
                choice.GroupId,
                choice.Label,
                BetaReaderPalette.ColorFor(index),
                chartBuckets.Select(bucket => AverageScore(bucket.AllEntries, value => value.FeedbackGroupId == choice.GroupId, selected.MetricKeyId)).ToList()))
            .ToList() as IReadOnlyList<BetaMetricGroupSeriesVm> : (IReadOnlyList<BetaMetricGroupSeriesVm>)[];

        // Points are parallel to the buckets.
        IReadOnlyList<LineDatumSpec> points = yourValues.Select(value => new LineDatumSpec(value)).ToList();

        // The author overlay is computed from the same chart buckets and reader averages, so its
        // points line up with the x positions above.
        AuthorOverlayBuild overlay = BuildAuthorOverlay(chartBuckets, selected.MetricKeyId, yourValues);
        // A non-empty axis grouping also switches BuildAxisLabels to raw labels, because the spans
        // already give the context.
        IReadOnlyList<LineXAxisSpanSpec> axisGroups = BuildAxisGroups(chartBuckets);
        IReadOnlyList<BetaMetricCurveLegendVm> legend = overlay.ChartLegend;
        // With a group overlay, the legend is rebuilt from scratch: the aggregate curve, one solid
        // entry per group, and the dashed author entry only when author points exist.
        if (groupSeries.Count > 0)
        {
            List<BetaMetricCurveLegendVm> groupLegend = new()
            {
                new("All selected groups", AnalyticsPalette.SeriesSecondary(), IsDashed: false),
            };
            groupLegend.AddRange(groupSeries.Select(group => new BetaMetricCurveLegendVm(group.GroupName, group.Color, IsDashed: false)));
            if (overlay.AuthorPoints is { Count: > 0 })
            {
                groupLegend.Add(new BetaMetricCurveLegendVm("Your scores", AnalyticsPalette.SeriesPrimary(), IsDashed: true));
            }
            legend = groupLegend;
        }
        BetaMetricChartViewModel chart = new(
            selected.Label,
            points,
            chartBuckets.Select(bucket => bucket.DisplayLabel).ToList(),
            BuildAxisLabels(chartBuckets, axisGroups.Count > 0),
            readerSeries,
            axisGroups,
            overlay.AuthorPoints,
            overlay.WidestGap,
            legend,
            groupSeries,
            _settings.Current.StoryAxisLayerNames);
        // Key on what the data is AND what context it implies: the same composition over a
        // different story is a different viewer, and must not inherit this one's scroll.
        chart.AdoptViewState(ChartViewState(
            "chart:metrics",
            $"{PageScopeSignature}|{_resultsLevelKey}|{selected.MetricKeyId}|{AxisSignature(chartBuckets)}"));
        // Counts every score for the metric in available buckets at this level. Entries are not
        // filtered by scoped readers here, unlike the curves.
        int responses = buckets0
            .Where(bucket => bucket.Target.IsAvailable)
            .SelectMany(bucket => bucket.AllEntries)
            .SelectMany(entry => entry.MetricScores)
            .Count(score => score.MetricKeyId == selected.MetricKeyId);
        // Counts lost buckets, not scores. Two unavailable buckets holding five and zero scores
        // for the metric give 1, which shows "1 scored place is no longer in this story".
        int missing = buckets0
            .Where(bucket => !bucket.Target.IsAvailable)
            .Count(bucket => bucket.AllEntries
                .SelectMany(entry => entry.MetricScores)
                .Any(score => score.MetricKeyId == selected.MetricKeyId));
        // The page gets the Apply callbacks so picking a metric, toggling the author curve or
        // switching views can rebuild it. The overview is computed from all buckets, not the
        // level-filtered ones.
        return new BetaMetricsPageVm(
            choices,
            selected.MetricKeyId,
            chart,
            BuildFactsText(yourValues, responses, ResultsScopeDiagnostic),
            ApplySelectedMetric,
            overlay.Overlay,
            ApplyShowAuthorCurve,
            BuildMetricsOverview(buckets, scopedReaders),
            _selectedMetricsView,
            ApplyMetricsView,
            missing == 0
                ? string.Empty
                : missing == 1
                    ? "1 scored place is no longer in this story"
                    : $"{missing:N0} scored places are no longer in this story");
    }

    /// <summary>
    /// Each scene in an available bucket is placed at a single-index range equal to that bucket's
    /// position. The result is empty when there are no buckets or no available scenes.
    /// </summary>
    private IReadOnlyList<LineXAxisSpanSpec> BuildAxisGroups(IReadOnlyList<FeedbackBucket> buckets)
    {
        if (buckets.Count == 0)
        {
            return Array.Empty<LineXAxisSpanSpec>();
        }

        Dictionary<SceneId, (int Start, int End)> placements = new(buckets.Count);
        for (int bucketIndex = 0; bucketIndex < buckets.Count; bucketIndex++)
        {
            FeedbackBucket bucket = buckets[bucketIndex];
            if (!bucket.Target.IsAvailable)
            {
                continue;
            }
            foreach (SceneData scene in bucket.Scenes)
            {
                // The indexer overwrites, so a scene that appears in several buckets is placed at
                // the last one.
                placements[scene.Id] = (bucketIndex, bucketIndex);
            }
        }

        if (placements.Count == 0)
        {
            return Array.Empty<LineXAxisSpanSpec>();
        }

        // The series count is the bucket count, so the span indices stay within the chart's x range.
        // Every layer is kept; the chart's layer choices pick which ones show.
        IReadOnlyList<XAxisSpan> spans = XAxisSpanBuilder.Build(
            placements,
            _project.LibraryManager.StoryScenePosition,
            _project.WorkspaceManager,
            SceneAxis.Discourse,
            seriesCount: buckets.Count,
            maxLayers: int.MaxValue);
        // A null result from From is turned into an empty list, so callers can test Count without
        // a null check.
        return LineXAxisSpanSpecs.From(spans) ?? Array.Empty<LineXAxisSpanSpec>();
    }

    /// <summary>
    /// Without axis groups, duplicate labels are made distinct in two passes: first by the last
    /// story-path segment, then by a short target id. For example, two "Chapter 1" labels with
    /// paths "Book &gt; Part A" and "Book &gt; Part B" become "Chapter 1 · Part A" and "Chapter 1 ·
    /// Part B", and the second pass finds nothing left to change.
    /// </summary>
    private static IReadOnlyList<string> BuildAxisLabels(IReadOnlyList<FeedbackBucket> buckets, bool hasAxisGroups)
    {
        List<string> labels = buckets.Select(bucket => bucket.AxisLabel).ToList();
        if (hasAxisGroups)
        {
            return labels;
        }

        IReadOnlyList<string> parentQualified = QualifyDuplicates(
            buckets,
            labels,
            bucket =>
            {
                // The path is split on '>' with empty parts dropped and trimmed. The last segment
                // is the nearest parent, and an empty path yields null, which leaves the label as
                // it is.
                string[] storyPath = bucket.Target.StoryPath.Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return storyPath.Length > 0 ? storyPath[^1] : null;
            });
        return QualifyDuplicates(buckets, parentQualified, bucket => ShortTargetId(bucket.Target.TargetId));
    }

    private static IReadOnlyList<string> QualifyDuplicates(
        IReadOnlyList<FeedbackBucket> buckets,
        IReadOnlyList<string> labels,
        Func<FeedbackBucket, string?> detail)
    {
        // Occurrences are compared with the current culture. If every label is unique, the input
        // list itself is returned. Otherwise only the repeated labels get " · qualifier" appended,
        // and a null or empty qualifier leaves a label unchanged.
        Dictionary<string, int> occurrences = new(StringComparer.CurrentCulture);
        for (int index = 0; index < labels.Count; index++)
        {
            occurrences[labels[index]] = occurrences.GetValueOrDefault(labels[index]) + 1;
        }
        if (occurrences.Values.All(count => count == 1))
        {
            return labels;
        }

        List<string> qualified = new(labels.Count);
        for (int index = 0; index < labels.Count; index++)
        {
            string label = labels[index];
            if (occurrences[label] == 1)
            {
                qualified.Add(label);
                continue;
            }
            string? qualifier = detail(buckets[index]);
            qualified.Add(string.IsNullOrEmpty(qualifier) ? label : $"{label} · {qualifier}");
        }
        return qualified;
    }

    private static string BuildFactsText(IReadOnlyList<double?> averages, int responses, string emptyFallback)
    {
        // Averages the bucket averages, not the raw scores, so buckets with null values are
        // skipped. [4, null, 2] gives 3. When every value is null, the fallback text is returned
        // instead.
        List<double> values = averages.Where(average => average.HasValue).Select(average => average!.Value).ToList();
        if (values.Count == 0)
        {
            return emptyFallback;
        }
        return string.Join(" · ", [$"{Format(values.Average())} average", responses == 1 ? "1 score" : $"{responses:N0} scores"]);
    }

    /// <summary>
    /// An annotation result opens its scene while that scene still exists. Otherwise it describes
    /// the scene as captured in the review snapshot and offers the artifact as it was.
    /// </summary>
    private BetaTargetResultVm CreateAnnotationTargetResult(BetaFeedbackReaderAnnotation annotation)
    {
        // A scene still present in the active workspace's catalog is opened as a normal live
        // target.
        BetaFeedbackTargetDescriptor? current = _targetCatalog.Find(
            _project.ActiveWorkspaceId,
            annotation.SceneId,
            BetaFeedbackTargetKind.Scene);
        if (current is not null)
        {
            return CreateTargetResult(current);
        }
        // The fallback descriptor comes from the snapshot, with the active workspace's id and name
        // when no snapshot scene is found. It is marked unavailable, covers one scene, and has no
        // current scene ids.
        ReviewSnapshotScene? snapshotScene = ReadSnapshotScene(annotation.ArtifactId, annotation.SceneId);
        string title = string.IsNullOrWhiteSpace(snapshotScene?.Title) ? "Marked passage" : snapshotScene.Title;
        return new BetaTargetResultVm(
            new BetaFeedbackTargetDescriptor(
                snapshotScene?.BookId ?? _project.ActiveWorkspaceId,
                snapshotScene?.BookName ?? _project.ActiveWorkspace.Name,
                annotation.SceneId,
                BetaFeedbackTargetKind.Scene,
                "Scene",
                snapshotScene?.StoryPath ?? string.Empty,
                title,
                CoveredSceneCount: 1,
                IsAvailable: false,
                CurrentSceneIds: []),
            BuildAnnotationPeekCommand(annotation));
    }

    /// <summary>
    /// Builds the lost-place nodes as a tree, nesting each group under virtual folders taken from
    /// its captured story path.
    /// </summary>
    private IReadOnlyList<BetaCommentNodeVm> BuildLostPlaceStructure(IReadOnlyList<BetaCommentGroupVm> groups)
    {
        // Folder keys join the whole path prefix, so one segment name under two different parents
        // gives two folder nodes. Lookup is a linear scan of each level's children.
        List<CommentNodeBuilder> roots = [];
        foreach (BetaCommentGroupVm group in groups)
        {
            // Nested under folders built from the captured path; the node itself stays one per group.
            List<CommentNodeBuilder> children = roots;
            IReadOnlyList<string> capturedPath = SplitCapturedPath(group.Target?.Descriptor.StoryPath ?? string.Empty);
            List<string> key = [];
            foreach (string folder in capturedPath)
            {
                key.Add(folder);
                string folderKey = "node:lost-folder:" + string.Join("/", key);
                CommentNodeBuilder? existing = children.FirstOrDefault(
                    child => child.NodeKey == folderKey);
                if (existing is null)
                {
                    // Named after the captured path segment.
                    existing = new CommentNodeBuilder(
                        folderKey,
                        folder,
                        PositionText: string.Empty,
                        OpenCommand: null,
                        Kind: BetaCommentNodeKind.OrphanFolder,
                        LevelName: string.Empty);
                    children.Add(existing);
                }
                children = existing.Children;
            }
            // The group's own node goes under the deepest folder; a group with an empty captured
            // path lands at the root.
            children.Add(BuildLostPlaceNodeBuilder(group));
        }
        // OfType drops any null that Build returns, so roots that build to nothing are omitted.
        return roots.Select(root => root.Build()).OfType<BetaCommentNodeVm>().ToList();
    }

    private static IReadOnlyList<string> SplitCapturedPath(string capturedPath) =>
        string.IsNullOrWhiteSpace(capturedPath)
            ? Array.Empty<string>()
            : capturedPath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Only folder targets can be retargeted; they get the live folder list and a move command.
    /// Scene targets and groups with no target get neither. A group without a target is keyed by
    /// its group key's target id and has no open command.
    /// </summary>
    private CommentNodeBuilder BuildLostPlaceNodeBuilder(BetaCommentGroupVm group)
    {
        BetaTargetResultVm? target = group.Target;
        if (target is null)
        {
            return new CommentNodeBuilder(
                $"node:lost:{group.Key.TargetId:D}",
                group.Title,
                PositionText: string.Empty,
                OpenCommand: null,
                Kind: BetaCommentNodeKind.OrphanScene,
                LevelName: string.Empty)
            {
                Groups = { group },
            };
        }

        BetaFeedbackTargetDescriptor descriptor = target.Descriptor;
        // A non-empty position is suffixed with "as reviewed", since it describes the story as
        // captured, not as it is now.
        string? position = BetaTargetLabel.Position(descriptor);
        bool retargetable = descriptor.TargetKind == BetaFeedbackTargetKind.Folder;
        return new CommentNodeBuilder(
            $"node:lost:{descriptor.TargetId:D}",
            descriptor.Title,
            PositionText: position is { Length: > 0 } ? $"{position} · as reviewed" : string.Empty,
            OpenCommand: target.OpenCommand,
            Kind: retargetable ? BetaCommentNodeKind.OrphanFolder : BetaCommentNodeKind.OrphanScene,
            LevelName: string.Empty,
            RetargetChoices: retargetable ? LiveFolderChoices() : Array.Empty<IIdentifiedPickerEntity>(),
            RetargetCommand: retargetable ? BuildRetargetCommand(descriptor.TargetId) : null)
        {
            Groups = { group },
        };
    }

    /// <summary>
    /// Lists folders from the current story tree as retarget destinations. The subtitle is the
    /// visit path without its last element, joined by " · ".
    /// </summary>
    private IReadOnlyList<IIdentifiedPickerEntity> LiveFolderChoices()
    {
        List<IIdentifiedPickerEntity> choices = [];
        foreach (SceneTreeVisit visit in SceneTreeTraversal.Traverse(_project.LibraryManager.StoryScenePosition))
        {
            if (!visit.IsFolder)
            {
                continue;
            }
            // Skips the workspace root itself.
            if (visit.Parent is null && choices.Count == 0 && visit.Depth == 0)
            {
                continue;
            }
            choices.Add(new BetaRetargetChoice(visit.Folder.Id.Value, visit.Folder.Name, string.Join(" · ", visit.Path.Take(visit.Path.Count - 1))));
        }
        return choices;
    }

    /// <summary>
    /// A null choice does nothing. A failed move leaves the summary untouched; on success the
    /// summary is rebuilt before the flush is requested.
    /// </summary>
    private ICommand BuildRetargetCommand(Guid lostTargetId) =>
        new RelayCommand<IIdentifiedPickerEntity?>(choice =>
        {
            if (choice is null)
            {
                return;
            }
            CommandResult result = ExecuteHistoryCommand(new MoveBetaFeedbackResponsesCommand(
                () => _project.BetaFeedback,
                lostTargetId,
                choice.EntityId));
            if (!result.Success)
            {
                return;
            }
            RebuildSummary();
            _requestFlush();
        });

    /// <summary>
    /// Open defers to IsUnresolved, while Done and Declined match exactly. Any other filter value
    /// matches every disposition.
    /// </summary>
    private bool MatchesDispositionFilter(BetaFeedbackDisposition disposition) => _commentsDispositionFilter switch
    {
        BetaDispositionFilter.Open => disposition.IsUnresolved(),
        BetaDispositionFilter.Done => disposition == BetaFeedbackDisposition.Done,
        BetaDispositionFilter.Declined => disposition == BetaFeedbackDisposition.Declined,
        _ => true,
    };

    /// <summary>
    /// Setting the filter it already has skips the summary rebuild.
    /// </summary>
    private void ApplyCommentsDispositionFilter(BetaDispositionFilter filter)
    {
        if (_commentsDispositionFilter == filter)
        {
            return;
        }
        _commentsDispositionFilter = filter;
        RebuildSummary();
    }

    private bool MatchesFlagFilter(BetaFeedbackReaction reaction)
    {
        return _commentsFlagFilter.Matches(reaction);
    }

    /// <summary>
    /// Uses the same pattern as the disposition filter: the summary is rebuilt only when the chosen
    /// flag changes.
    /// </summary>
    private void ApplyCommentsFlagFilter(BetaReactionFilterChoice flag)
    {
        if (_commentsFlagFilter == flag)
        {
            return;
        }
        _commentsFlagFilter = flag;
        RebuildSummary();
    }

    /// <summary>
    /// Folder-level buckets never show annotations. A scene id with no entry in the map also gives
    /// an empty list.
    /// </summary>
    private static IReadOnlyList<BetaAnnotationRowVm> AnnotationsForBucket(
        IReadOnlyDictionary<Guid, IReadOnlyList<BetaAnnotationRowVm>> annotationsByScene,
        Guid targetId,
        Guid? folderTargetId) =>
        folderTargetId is not null || !annotationsByScene.TryGetValue(targetId, out IReadOnlyList<BetaAnnotationRowVm>? sceneAnnotations)
            ? Array.Empty<BetaAnnotationRowVm>()
            : sceneAnnotations;

    private BetaTargetResultVm CreateBucketTargetResult(FeedbackBucket bucket)
    {
        if (bucket.Target.IsAvailable)
        {
            return CreateTargetResult(bucket.Target);
        }
        // Takes the first non-empty artifact id among the bucket's entries. If none has one,
        // Guid.Empty is passed to the peek command.
        Guid artifactId = bucket.AllEntries.Select(entry => entry.ArtifactId).FirstOrDefault(candidate => candidate != Guid.Empty);
        return new BetaTargetResultVm(
            bucket.Target,
            BuildOrphanPeekCommand(artifactId, bucket.Target.TargetId, bucket.Target.Title));
    }

    private void ApplyCommentsTreeWidth(double width)
    {
        // The width is held between 160 and 460, so a drag to 500 stores 460. Repeating the same
        // width does not write settings again.
        double clamped = Math.Clamp(width, 160, 460);
        if (Math.Abs(_commentsTreeWidth - clamped) < double.Epsilon)
        {
            return;
        }
        _commentsTreeWidth = clamped;
        // Persisted through the user settings.
        UserSettings next = _settings.Current.Clone();
        next.BetaCommentsTreeWidth = clamped;
        // The flag is raised only for the duration of Apply and is cleared in finally, even if
        // Apply throws.
        _isPersistingGenerationPreferences = true;
        try
        {
            _settings.Apply(next);
        }
        finally
        {
            _isPersistingGenerationPreferences = false;
        }
    }

    /// <summary>
    /// Does nothing when no comments page exists. A non-positive viewport removes the cap.
    /// Otherwise the tree is capped at the space left after the reserved column width, never below
    /// 160, and only when the stored width exceeds that space. MaxTreeWidth is assigned only when
    /// it actually changes.
    /// </summary>
    public void ApplyCommentsViewportWidth(double availableWidth)
    {
        if (Pages.OfType<BetaCommentsPageVm>().FirstOrDefault() is not { } comments)
        {
            return;
        }
        if (availableWidth <= 0)
        {
            if (!double.IsPositiveInfinity(comments.MaxTreeWidth))
            {
                comments.MaxTreeWidth = double.PositiveInfinity;
            }
            return;
        }
        double fits = Math.Max(160, availableWidth - CommentsColumnReservedWidth);
        // If the viewport leaves 300 for the tree and the stored width is 400, the cap becomes
        // 300; with a stored width of 250 the cap is lifted entirely.
        double next = _commentsTreeWidth > fits ? fits : double.PositiveInfinity;
        if (Math.Abs(comments.MaxTreeWidth - next) > double.Epsilon)
        {
            comments.MaxTreeWidth = next;
        }
    }
    /// <summary>
    /// Returns an empty string when the folder is not in the active workspace's catalog.
    /// </summary>
    private string LevelWordFor(Guid folderId) => _targetCatalog.Find(_project.ActiveWorkspaceId, folderId, BetaFeedbackTargetKind.Folder)?.LevelName ?? string.Empty;
}
