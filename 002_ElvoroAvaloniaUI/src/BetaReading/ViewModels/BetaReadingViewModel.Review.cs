/*
 * Loads a beta-reading review package from disk into this view model and rebuilds the review views
 * that derive from it. LoadReviewArtifact reads the archive's manifest, review spec, manuscript
 * snapshot, scene details and earlier response sets. It then resets the review state and restores
 * a saved session or the earlier responses. RebuildReviewRoute turns the selected timeline's scene
 * ids into review units, and BuildTargetResponse creates per-target answer models with change
 * handlers attached. RebuildReviewScorecard orders the stored responses by level and target
 * position, groups answered rows into the scorecard, and groups rows with blanks by story path.
 * These methods share _reviewSpec, _artifactDocuments, _artifactDetails and _reviewResponses;
 * BuildTargetResponse and OrderedScorecardRows throw when no spec is loaded.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Review;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel
{
    private void LoadReviewArtifact(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            using var archive = ViewerArtifactArchive.Open(file);
            // Only the first book in the manifest that has a review spec is used; a package
            // without one becomes an InvalidDataException, which the catch below reports in
            // ReviewStatus.
            var book = archive.Manifest.Books.FirstOrDefault(candidate => candidate.HasReviewSpec)
                ?? throw new InvalidDataException("This package has no review questions. It is a plain read-only package. " +
                    "Ask the author to export it again from Beta Reading → Send to Readers.");
            var spec = archive.ReadReviewSpec(book.BookId);
            // The spec, manuscript documents and scene details are all read before any review
            // field is reset. Only manuscript documents are kept, keyed by scene id, and a
            // duplicate scene id makes ToDictionary throw.
            var documents = archive.ReadSceneReadSnapshot(book.BookId).Documents
                .Where(document => document.Kind == ViewerDocumentKind.Manuscript)
                .ToDictionary(document => document.SceneId);
            var details = archive.ReadSceneDetails(book.BookId)
                .ToDictionary(detail => detail.SceneId);
            OpenReviewSessionHistory();
            _reviewBookId = book.BookId;
            _reviewArtifactId = archive.Manifest.ArtifactId;
            _reviewSpec = spec;
            _reviewPackagePath = path;
            _reviewResponses.Clear();
            _reviewAnnotations.Clear();
            _supersededResponseSetIds.Clear();
            SelectedUnitAnnotations.Clear();
            RebuildOverallQuestions();
            var existing = archive.ReadResponseSets()
                .Where(responseSet => responseSet.BookId == book.BookId)
                .ToArray();
            // Every response set already stored in the package for this book has its id recorded
            // in _supersededResponseSetIds.
            _supersededResponseSetIds.AddRange(existing.Select(responseSet => responseSet.ResponseSetId));
            ReviewProjectTitle = book.Name;
            ReviewTimelines.Clear();
            foreach (var timeline in spec.Timelines)
                ReviewTimelines.Add(new BetaReviewTimelineChoice(timeline.TimelineId, timeline.Name, timeline.SceneIds));
            ReviewLevels.Clear();
            // The index records each level's position in spec order, paired with the level's key
            // and name.
            foreach (var (level, index) in spec.TargetLevels.Select((level, index) => (level, index)))
                ReviewLevels.Add(new BetaReviewLevelChoice(level.Key, level.Name, index));
            _artifactDocuments = documents;
            _artifactDetails = details;
            SelectedReviewLevel = null;
            IsReviewOverall = false;
            ReviewUnits.Clear();
            ReviewTargets.Clear();
            SelectedTab = BetaReadingTab.Review;
            OnPropertyChanged(nameof(HasReviewProject));
            OnPropertyChanged(nameof(HasMultipleReviewTimelines));
            ExportReviewResponsesCommand.NotifyCanExecuteChanged();
            // The saved session is restored first. The package's earlier response sets are applied
            // only if that restore left no responses, and the status message appears only when
            // ApplyResponseSets reports more than zero applied.
            RestoreReviewSession();
            if (_reviewResponses.Count == 0 && existing.Length != 0 && ApplyResponseSets(existing) > 0)
                ReviewStatus = "Picked your review back up from this package.";
            // The hints show only while no responses or annotations exist after restoring.
            ShowResumeReviewHint = _reviewResponses.Count == 0;
            ShowAnnotateReviewHint = _reviewAnnotations.Count == 0;
            // If restoring did not pick a timeline, a lone timeline is selected automatically;
            // otherwise the status asks the reader to choose or says there are none.
            if (SelectedReviewTimeline is null)
            {
                if (ReviewTimelines.Count == 1)
                    SelectedReviewTimeline = ReviewTimelines[0];
                else
                    ReviewStatus = ReviewTimelines.Count == 0
                        ? "This package has no named timelines."
                        : "Choose a named timeline to begin. None is selected yet.";
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ReviewStatus = "Could not open this review package: " + exception.Message;
        }
    }

    private void RebuildReviewRoute()
    {
        // FinishReviewInterval runs before the units are cleared, while the previous route is
        // still in place.
        FinishReviewInterval();
        ReviewUnits.Clear();
        if (SelectedReviewTimeline is null)
        {
            SelectedReviewUnit = null;
            return;
        }
        foreach (var sceneId in SelectedReviewTimeline.SceneIds)
        {
            // Scenes on the timeline without a manuscript document are skipped, so a timeline A,
            // B, C where B has none yields two units.
            if (!_artifactDocuments.TryGetValue(sceneId, out var document))
                continue;
            // The scene-detail title wins over the document title. The story path comes from the
            // first target, across all levels, that lists the scene, or is empty when none does.
            var title = _artifactDetails.TryGetValue(sceneId, out var detail) ? detail.Title : document.Title;
            var path = _reviewSpec?.TargetLevels.SelectMany(level => level.Targets)
                .FirstOrDefault(target => target.SceneIds.Contains(sceneId))?.StoryPath ?? string.Empty;
            ReviewUnits.Add(new BetaReviewUnitVm(sceneId, title, path, document.Text, [.. document.Runs.Select(ToFormatRun)]));
        }
        // An already chosen level is kept; otherwise the first level is used. Targets are rebuilt
        // before the first unit is selected.
        SelectedReviewLevel ??= ReviewLevels.FirstOrDefault();
        RebuildReviewTargets();
        SelectedReviewUnit = ReviewUnits.FirstOrDefault();
        ReviewStatus = ReviewUnits.Count == 0
            ? "The selected timeline has no readable manuscript scenes."
            : $"{ReviewUnits.Count:N0} scenes ready in {SelectedReviewTimeline.Title}.";
        ExportReviewResponsesCommand.NotifyCanExecuteChanged();
    }

    private void ResolveReviewTarget()
    {
        // The result is the first listed target whose spec contains the selected scene, or null
        // when no unit is selected or no target matches.
        SelectedReviewTarget = SelectedReviewUnit is null
            ? null
            : ReviewTargets.FirstOrDefault(target => TargetContainsScene(target.TargetId, SelectedReviewUnit.SceneId));
    }

    private BetaReviewTargetVm BuildTargetResponse(ViewerReviewTargetSpec target, int coveredSceneCount, string levelKey)
    {
        ArgumentNullException.ThrowIfNull(levelKey);
        var spec = _reviewSpec ?? throw new InvalidOperationException("A review package must be open.");
        // Level-scoped questions match on level key alone, and target-scoped questions also need
        // this target's id. Whole-story questions never match here and are handled by
        // RebuildOverallQuestions.
        var questions = spec.Questions
            .Where(question => question.ScopeKind == ViewerReviewQuestionScopeKind.Level
                ? question.ScopeLevelKey == levelKey
                : question.ScopeKind == ViewerReviewQuestionScopeKind.Target &&
                  question.ScopeLevelKey == levelKey && question.ScopeTargetId == target.TargetId)
            .Select(question => new BetaReviewQuestionVm(question.QuestionId, question.Prompt))
            .ToArray();
        var response = new BetaReviewTargetVm(
            target.TargetId,
            target.Kind == ViewerReviewTargetKind.Scene ? BetaFeedbackTargetKind.Scene : BetaFeedbackTargetKind.Folder,
            target.Title,
            target.StoryPath,
            coveredSceneCount,
            spec.Metrics.Select(metric => new BetaReviewMetricVm(
                metric.MetricKeyId, metric.Name, metric.Minimum, metric.Maximum, metric.Required)),
            questions);
        // Both the target and each of its questions notify OnReviewAnswerChanged, so editing any
        // answer reaches the view model.
        response.PropertyChanged += OnReviewAnswerChanged;
        foreach (var question in response.Questions)
            question.PropertyChanged += OnReviewAnswerChanged;
        return response;
    }

    private void RebuildOverallQuestions()
    {
        // Handlers are detached before clearing so discarded question models stop calling
        // OnReviewAnswerChanged.
        foreach (var old in ReviewOverallQuestions)
            old.PropertyChanged -= OnReviewAnswerChanged;
        ReviewOverallQuestions.Clear();
        // With no spec loaded the list stays empty; only whole-story questions are added.
        foreach (var question in _reviewSpec?.Questions ?? [])
        {
            if (question.ScopeKind != ViewerReviewQuestionScopeKind.WholeStory)
                continue;
            var item = new BetaReviewQuestionVm(question.QuestionId, question.Prompt);
            item.PropertyChanged += OnReviewAnswerChanged;
            ReviewOverallQuestions.Add(item);
        }
        OnPropertyChanged(nameof(HasReviewOverallQuestions));
    }

    private bool TargetContainsScene(Guid targetId, Guid sceneId)
        => _reviewSpec?.TargetLevels.SelectMany(level => level.Targets)
            .Any(target => target.TargetId == targetId && target.SceneIds.Contains(sceneId)) == true;

    private void RebuildReviewScorecard()
    {
        ReviewScorecard.Clear();
        ReviewGapGroups.Clear();
        // The count is reset before the null-spec check, so an unloaded package always reports
        // zero untouched required rows.
        _untouchedRequiredCount = 0;
        if (_reviewSpec is null)
        {
            RefreshReviewValidation();
            return;
        }
        var rows = OrderedScorecardRows();
        // The scorecard holds only rows with some response, grouped by level name in the
        // level-then-target order of the rows.
        foreach (var group in rows.Where(row => row.Response.HasAnyResponse).GroupBy(row => row.LevelName))
            ReviewScorecard.Add(new BetaReviewScorecardGroupVm(group.Key, group.ToArray()));
        // Counts rows with no response at all that still miss a required metric.
        _untouchedRequiredCount = rows.Count(row =>
            !row.Response.HasAnyResponse &&
            row.Response.MissingRequiredMetrics.Count > 0);
        foreach (var group in BuildReviewGapGroups(rows))
            ReviewGapGroups.Add(group);
        OnPropertyChanged(nameof(HasReviewGapGroups));
        RefreshReviewValidation();
    }

    private IReadOnlyList<BetaReviewScorecardRowVm> OrderedScorecardRows()
    {
        var spec = _reviewSpec ?? throw new InvalidOperationException("A review package must be open.");
        var ordered = new List<(int Level, int Target, BetaReviewScorecardRowVm Row)>();
        foreach (var pair in _reviewResponses)
        {
            // Responses whose level key is not in the spec are dropped. A target id missing from
            // its level gives index -1, which sorts it first within that level.
            var levelIndex = Array.FindIndex(spec.TargetLevels, item => item.Key == pair.Key.LevelKey);
            if (levelIndex < 0)
                continue;
            var level = spec.TargetLevels[levelIndex];
            var targetIndex = Array.FindIndex(level.Targets, item => item.TargetId == pair.Key.TargetId);
            // An unknown timeline id leaves the row's timeline name empty.
            var timeline = spec.Timelines.FirstOrDefault(item => item.TimelineId == pair.Key.TimelineId);
            ordered.Add((levelIndex, targetIndex, new BetaReviewScorecardRowVm(
                pair.Key.TimelineId, timeline?.Name ?? string.Empty, level.Key, level.Name, pair.Value, JumpToReviewTargetCommand)));
        }
        return ordered.OrderBy(entry => entry.Level).ThenBy(entry => entry.Target)
            .Select(entry => entry.Row).ToArray();
    }

    /// <summary>
    /// Builds the review gap summary from the scorecard rows, grouped by story path.
    /// </summary>
    private IEnumerable<BetaReviewGapGroupVm> BuildReviewGapGroups(IReadOnlyList<BetaReviewScorecardRowVm> rows)
    {
        var groups = new List<BetaReviewGapGroupVm>();
        // Buckets form a list rather than a dictionary, so headings keep the order in which rows
        // first reach them.
        var buckets = new List<(string Heading, List<BetaReviewBlankVm> Blanks, List<BetaReviewScorecardRowVm> Untouched)>();
        foreach (var row in rows)
        {
            var requiredBlanked = row.Response.MissingRequiredMetrics;
            var optionalBlanked = row.Response.MissingOptionalMetrics;
            var blankedQuestions = row.Response.MissingQuestions;
            // Rows with nothing blank are left out of the gap summary.
            if (requiredBlanked.Count == 0 && optionalBlanked.Count == 0 && blankedQuestions.Count == 0)
                continue;
            // A blank story path falls back to the level name as the heading.
            var heading = string.IsNullOrWhiteSpace(row.Response.StoryPath)
                ? row.LevelName
                : row.Response.StoryPath;
            var bucketIndex = buckets.FindIndex(bucket => bucket.Heading == heading);
            if (bucketIndex < 0)
            {
                buckets.Add((heading, new List<BetaReviewBlankVm>(), new List<BetaReviewScorecardRowVm>()));
                bucketIndex = buckets.Count - 1;
            }
            // Rows with no response at all go to Untouched without a blank entry; the bucket still
            // exists so they are listed under their heading.
            if (!row.Response.HasAnyResponse)
            {
                buckets[bucketIndex].Untouched.Add(row);
                continue;
            }
            var parts = new List<string>();
            var required = requiredBlanked.Select(metric => metric.Name).ToArray();
            var optional = optionalBlanked.Select(metric => metric.Name).ToArray();
            if (required.Length > 0) parts.Add(BetaReviewCompletionText.StillNeeded(required));
            if (optional.Length > 0) parts.Add(BetaReviewCompletionText.Optional(optional));
            if (blankedQuestions.Count > 0) parts.Add(BetaReviewCompletionText.QuestionsNotAnswered(blankedQuestions.Count));
            // Required names are listed when there are more than two; otherwise the optional names
            // are tried. For example, two required names give an empty string, so three optional
            // names would supply their full list.
            var names = UncappedList(required);
            if (names.Length == 0)
                names = UncappedList(optional);
            buckets[bucketIndex].Blanks.Add(new BetaReviewBlankVm(
                row, string.Join(" · ", parts), names, IsRequired: required.Length > 0));
        }
        foreach (var bucket in buckets)
        {
            // This skip cannot fire for buckets made above, since each bucket gets a blank or an
            // untouched row right after it is created.
            if (bucket.Blanks.Count == 0 && bucket.Untouched.Count == 0)
                continue;
            groups.Add(new BetaReviewGapGroupVm(
                bucket.Heading,
                bucket.Blanks.OrderByDescending(blank => blank.IsRequired).ToArray(),
                bucket.Untouched));
        }
        return groups;
    }

    /// <summary>
    /// Two or fewer names return an empty string; longer lists go to
    /// BetaReviewCompletionText.FullList.
    /// </summary>
    private static string UncappedList(IReadOnlyList<string> names)
        => names.Count <= 2 ? string.Empty : BetaReviewCompletionText.FullList(names);
}
