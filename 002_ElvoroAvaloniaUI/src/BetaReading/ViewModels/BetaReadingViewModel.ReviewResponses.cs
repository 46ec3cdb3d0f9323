/*
 * Restores, navigates, exports and closes a beta reader's review responses. ApplyResponseSets
 * merges imported response sets into the shared _reviewResponses and _reviewAnnotations
 * dictionaries and the overall questions, then rebuilds the views that depend on them.
 * BuildReviewResponseSet reads the same state back into one ViewerResponseSet, which
 * ExportReviewResponses writes into a copy of the open package bytes. CloseReviewProject resets
 * all of this state, and the restore and build paths require _reviewSpec to be set, throwing
 * otherwise. Command availability comes from CanExecute predicates, so they must be re-notified
 * after state changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.GlobalSupport;
using Elvoro.AvaloniaUI.Text.Rendering;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Review;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    /// <summary>
    /// Returns how many target responses were restored. Overall answers and annotations are not
    /// counted, so sets holding only annotations return 0 and skip the rebuild steps at the end,
    /// even though the dictionaries were updated.
    /// </summary>
    private int ApplyResponseSets(IReadOnlyList<ViewerResponseSet> responseSets)
    {
        ArgumentNullException.ThrowIfNull(responseSets);
        // Uses an ordinal lookup by level key; ToDictionary throws if the spec has two levels with
        // the same key.
        var targetsByKey = (_reviewSpec ?? throw new InvalidOperationException("A review package must be open."))
            .TargetLevels
            .ToDictionary(level => level.Key, StringComparer.Ordinal);
        var restored = 0;
        Guid? latestTimelineId = null;
        foreach (var set in responseSets)
        {
            // Fills the reviewer name only while it is blank, so the first set with a non-blank
            // reader name wins.
            if (string.IsNullOrWhiteSpace(ReviewerName) && !string.IsNullOrWhiteSpace(set.ReaderName))
                ReviewerName = set.ReaderName.Trim();
            // Groups target-bound answers under the same key shape used for _reviewResponses. The
            // inner ToDictionary throws if one set answers the same question twice for one target.
            var questionAnswersByTarget = set.QuestionAnswers
                .Where(answer => answer.Target is not null)
                .GroupBy(answer => new ReviewResponseKey(
                    answer.Target!.TimelineId,
                    answer.Target.TargetLevelKey,
                    answer.Target.TargetId))
                .ToDictionary(
                    group => group.Key,
                    group => (IReadOnlyDictionary<Guid, string>)group.ToDictionary(
                        answer => answer.QuestionId,
                        answer => answer.Text));
            foreach (var targetResponse in set.TargetResponses)
            {
                // Responses whose level or target is not in the open spec are skipped silently and
                // not counted.
                if (!targetsByKey.TryGetValue(targetResponse.Target.TargetLevelKey, out var level))
                    continue;
                var target = level.Targets.FirstOrDefault(candidate => candidate.TargetId == targetResponse.Target.TargetId);
                if (target is null)
                    continue;
                var key = new ReviewResponseKey(
                    targetResponse.Target.TimelineId,
                    level.Key,
                    targetResponse.Target.TargetId);
                // A fresh response is built each time, and the assignment below overwrites any
                // existing entry, so a later set replaces an earlier one for the same key rather
                // than merging with it.
                var response = BuildTargetResponse(target, target.SceneIds.Length, level.Key);
                // Metric answers with a null value are dropped rather than restored as scores.
                var scores = targetResponse.MetricAnswers
                    .Where(answer => answer.Value is not null)
                    .Select(answer => new MetricScore(answer.MetricKeyId, answer.Value!.Value))
                    .ToArray();
                // Negative reading times are clamped, so -5 seconds restores as zero.
                response.Restore(
                    targetResponse.Comment,
                    scores,
                    TimeSpan.FromSeconds(Math.Max(0, targetResponse.ReadingTimeSeconds)));
                if (questionAnswersByTarget.TryGetValue(key, out var targetQuestions))
                    response.RestoreQuestionAnswers(targetQuestions);
                _reviewResponses[key] = response;
                // Because of ??=, this keeps the first non-empty timeline id met across all sets.
                if (targetResponse.Target.TimelineId != Guid.Empty)
                    latestTimelineId ??= targetResponse.Target.TimelineId;
                restored++;
            }
            // Untargeted answers are matched to existing overall questions by id. Unknown ids are
            // ignored, and later sets overwrite earlier answers.
            foreach (var answer in set.QuestionAnswers.Where(answer => answer.Target is null))
            {
                var question = ReviewOverallQuestions.FirstOrDefault(candidate => candidate.QuestionId == answer.QuestionId);
                if (question is not null)
                    question.Answer = answer.Text;
            }
            foreach (var annotation in set.Annotations)
            {
                // Annotations are keyed by id, so a repeated id replaces the earlier annotation.
                _reviewAnnotations[annotation.AnnotationId] = BuildReviewAnnotation(
                    annotation.AnnotationId,
                    annotation.SceneId,
                    annotation.Start,
                    annotation.Length,
                    annotation.Excerpt,
                    annotation.Comment,
                    TranslateReaction(annotation.Reaction));
            }
        }
        if (restored == 0)
            return 0;
        // Picks a timeline only when none is selected. If no timeline has the recorded id,
        // FirstOrDefault leaves the selection null.
        if (SelectedReviewTimeline is null && latestTimelineId is { } timelineId)
            SelectedReviewTimeline = ReviewTimelines.FirstOrDefault(item => item.TimelineId == timelineId);
        // Rebuilds first so the views show the restored data, then re-notifies export because new
        // responses can make it available.
        RebuildReviewTargets();
        RebuildSelectedUnitAnnotations();
        ExportReviewResponsesCommand.NotifyCanExecuteChanged();
        return restored;
    }

    [RelayCommand]
    private void OpenGatsbyReviewSample()
    {
    }

    /// <summary>
    /// CanExecute requires an index above 0, and Math.Max still keeps the index at 0 or more if the
    /// command is invoked anyway.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveToPreviousReviewUnit))]
    private void PreviousReviewUnit() => SelectedReviewUnit = ReviewUnits[Math.Max(0, ReviewUnits.IndexOf(SelectedReviewUnit!) - 1)];

    private bool CanMoveToPreviousReviewUnit() => SelectedReviewUnit is not null && ReviewUnits.IndexOf(SelectedReviewUnit) > 0;

    /// <summary>
    /// Math.Min keeps the new index at or below the last unit; CanExecute blocks the command when
    /// the last unit is already selected.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveToNextReviewUnit))]
    private void NextReviewUnit() => SelectedReviewUnit = ReviewUnits[Math.Min(ReviewUnits.Count - 1, ReviewUnits.IndexOf(SelectedReviewUnit!) + 1)];

    private bool CanMoveToNextReviewUnit() => SelectedReviewUnit is not null && ReviewUnits.IndexOf(SelectedReviewUnit) < ReviewUnits.Count - 1;

    [RelayCommand(CanExecute = nameof(CanExportReviewResponses))]
    private async Task ExportReviewResponses()
    {
        // Returns silently when no package is open, no package path is known or no export delegate
        // is set.
        if (_reviewSpec is null || _reviewPackagePath is not { } packagePath || ReviewerExportDelegate is not { } exportPackage)
            return;
        // Closes the running interval so time on the current target is included in the export. It
        // then restarts timing from now, or stops it when no target is selected.
        FinishReviewInterval();
        _reviewTargetEnteredUtc = SelectedReviewTarget is null ? null : DateTimeOffset.UtcNow;
        byte[] updated;
        string? outputPath;
        try
        {
            // Rereads the package from disk and writes a new byte array holding this reader's set
            // plus the superseded set ids. Only IO, access and invalid-data errors become a status
            // message; any other exception propagates.
            var reviewedSource = await File.ReadAllBytesAsync(packagePath);
            updated = ViewerReviewedPackageWriter.Write(reviewedSource, [BuildReviewResponseSet()], _supersededResponseSetIds);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ReviewStatus = $"Could not write your reviewed package: {ex.Message}";
            return;
        }
        // The suggested name joins the sanitized title and reviewer name with a "-reviewed.thrv"
        // suffix. A null result means nothing was saved, and the status stays unchanged.
        outputPath = await exportPackage(
            updated,
            $"{SafeFileStem(ReviewProjectTitle)}-{SafeFileStem(ReviewerName)}-reviewed.thrv");
        if (outputPath is null)
            return;
        NotifyFileSaved(outputPath);
        ReviewStatus = "Reviewed package saved. Send this file back to the author.";
    }

    private ViewerResponseSet BuildReviewResponseSet()
    {
        if (_reviewSpec is null)
            throw new InvalidOperationException("A review package must be open.");
        // Exports only responses that hold something. Elapsed time is rounded to whole seconds, so
        // 12.6 s becomes 13.
        var targetResponses = _reviewResponses
            .Where(pair => pair.Value.HasAnyResponse)
            .Select(pair => new ViewerTargetResponse(
                new ViewerResponseTargetKey(
                    pair.Key.TimelineId,
                    pair.Key.LevelKey,
                    pair.Key.TargetId),
                pair.Value.AnsweredScores()
                    .Select(score => new ViewerMetricAnswer(score.MetricKeyId, score.Value))
                    .ToArray(),
                pair.Value.Comment,
                Math.Max(0, (int)Math.Round(pair.Value.Elapsed.TotalSeconds))))
            .ToArray();
        // Overall answers carry a null target and trimmed text; per-target answers carry their
        // response key and their text as returned.
        var questionAnswers = ReviewOverallQuestions
            .Where(question => question.IsAnswered)
            .Select(question => new ViewerQuestionAnswer(question.QuestionId, null, question.Answer.Trim()))
            .Concat(_reviewResponses.SelectMany(pair => pair.Value.AnsweredQuestions()
                .Select(answer => new ViewerQuestionAnswer(
                    answer.QuestionId,
                    new ViewerResponseTargetKey(
                        pair.Key.TimelineId,
                        pair.Key.LevelKey,
                        pair.Key.TargetId),
                    answer.Text))))
            .ToArray();
        // Sorting by scene, then start, gives the same output order whatever order the dictionary
        // holds.
        var annotations = _reviewAnnotations.Values
            .OrderBy(annotation => annotation.SceneId)
            .ThenBy(annotation => annotation.Start)
            .Select(annotation => new ViewerReaderAnnotation(
                annotation.AnnotationId,
                annotation.SceneId,
                annotation.Start,
                annotation.Length,
                annotation.Excerpt,
                annotation.Comment.Trim(),
                ExportReaction(annotation.Reaction)))
            .ToArray();
        // The set is built with an empty id first, and the id computed from that content is then
        // applied with a with-expression.
        var set = new ViewerResponseSet(
            2,
            Guid.Empty,
            _reviewArtifactId,
            _reviewBookId,
            ReviewerName.Trim(),
            targetResponses,
            questionAnswers,
            annotations);
        return set with { ResponseSetId = ViewerArtifactIdentity.ComputeResponseSetId(set) };
    }

    /// <summary>
    /// Export is allowed only when a package is open and there is at least one response, answered
    /// question or annotation to write.
    /// </summary>
    private bool CanExportReviewResponses() =>
        HasReviewProject && _reviewPackagePath is not null && ReviewerExportDelegate is not null
        && (_reviewResponses.Values.Any(response => response.HasAnyResponse)
            || ReviewOverallQuestions.Any(question => question.IsAnswered)
            || _reviewAnnotations.Count > 0);

    [RelayCommand]
    private void ReturnToReview() => IsReviewOverall = false;

    [RelayCommand]
    private void ShowReviewOverall() => IsReviewOverall = true;

    [RelayCommand]
    private void CloseReviewProject()
    {
        if (_reviewSpec is null)
            return;
        // Timing is finished and the session saved before any state is cleared, since both read
        // that state.
        FinishReviewInterval();
        SaveReviewSession();
        // For a preview artifact, its stored session is removed, the file is deleted and a flush
        // is requested.
        if (_previewArtifactPath is not null)
        {
            _project.BetaReviewSessions.Remove(_reviewArtifactId, _reviewBookId);
            BestEffortPathCleanup.DeleteFile(_previewArtifactPath);
            _previewArtifactPath = null;
            _requestFlush();
        }
        CloseReviewSessionHistory();
        _reviewSpec = null;
        _reviewBookId = Guid.Empty;
        _reviewArtifactId = Guid.Empty;
        _reviewPackagePath = null;
        _reviewResponses.Clear();
        _reviewAnnotations.Clear();
        _supersededResponseSetIds.Clear();
        _artifactDocuments = new Dictionary<Guid, ViewerFormattedDocument>();
        _artifactDetails = new Dictionary<Guid, Viewer.Contracts.ViewerSceneDetail>();
        ReviewProjectTitle = "No review package selected";
        ReviewStatus = "Open a .thrv review package from the author.";
        ShowResumeReviewHint = false;
        ShowAnnotateReviewHint = false;
        IsReviewOverall = false;
        ReviewTimelines.Clear();
        ReviewLevels.Clear();
        ReviewTargets.Clear();
        ReviewUnits.Clear();
        ReviewScorecard.Clear();
        ReviewGapGroups.Clear();
        ReviewOverallQuestions.Clear();
        SelectedUnitAnnotations.Clear();
        // Computed properties are notified explicitly because clearing the collections does not
        // raise their change events.
        OnPropertyChanged(nameof(HasReviewOverallQuestions));
        OnPropertyChanged(nameof(ReviewMarkWashes));
        SelectedReviewUnit = null;
        SelectedReviewTimeline = null;
        SelectedReviewLevel = null;
        SelectedReviewTarget = null;
        ReviewerName = string.Empty;
        OnPropertyChanged(nameof(HasReviewProject));
        OnPropertyChanged(nameof(HasMultipleReviewTimelines));
        // Re-notifies export so the command turns off now that nothing is open.
        ExportReviewResponsesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Aligns timeline and level with the row only when they differ, which avoids re-triggering
    /// selection handlers. It then selects the first unit whose scene belongs to the row's target.
    /// If the target is not in the spec, the scene list is empty and the unit selection stays as it
    /// was, but the overall view is still left.
    /// </summary>
    [RelayCommand]
    private void JumpToReviewTarget(BetaReviewScorecardRowVm? row)
    {
        if (row is null || _reviewSpec is null)
            return;
        var timeline = ReviewTimelines.FirstOrDefault(item => item.TimelineId == row.TimelineId);
        if (timeline is not null && !ReferenceEquals(timeline, SelectedReviewTimeline))
            SelectedReviewTimeline = timeline;
        var level = ReviewLevels.FirstOrDefault(item => item.Key == row.LevelKey);
        if (level is not null && !ReferenceEquals(level, SelectedReviewLevel))
            SelectedReviewLevel = level;
        var targetScenes = _reviewSpec.TargetLevels.SelectMany(item => item.Targets)
            .FirstOrDefault(target => target.TargetId == row.Response.TargetId)?.SceneIds ?? [];
        var unit = ReviewUnits.FirstOrDefault(unit => targetScenes.Contains(unit.SceneId));
        if (unit is not null)
            SelectedReviewUnit = unit;
        IsReviewOverall = false;
    }
}
