using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Text.Rendering;
using Elvoro.Viewer.Contracts.Review;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

// The review tab's session upkeep: the route's targets, the reading clock, the stored session, the validation
// line, and the reviewer's marks on the manuscript.
public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    public bool HasSelectedUnitAnnotations => SelectedUnitAnnotations.Count > 0;

    public bool HasReviewOverallQuestions => ReviewOverallQuestions.Count > 0;

    /// <summary>A blank or whitespace-only reviewer name cannot sign the reviewed package.</summary>
    public bool IsReaderNameBlank => string.IsNullOrWhiteSpace(ReviewerName);

    /// <summary>
    /// The targets of the selected level that the selected timeline reaches, each with the response kept for
    /// it; a response already given (or restored) is reused, so changing timeline or level loses nothing.
    /// </summary>
    private void RebuildReviewTargets()
    {
        ReviewTargets.Clear();
        if (_reviewSpec is null || SelectedReviewTimeline is not { } timeline || SelectedReviewLevel is not { } levelChoice)
        {
            SelectedReviewTarget = null;
            return;
        }
        var level = _reviewSpec.TargetLevels.FirstOrDefault(item => item.Key == levelChoice.Key);
        if (level is null)
        {
            SelectedReviewTarget = null;
            return;
        }
        var timelineScenes = timeline.SceneIds.ToHashSet();
        foreach (var target in level.Targets)
        {
            var covered = target.SceneIds.Count(timelineScenes.Contains);
            if (covered == 0)
                continue;
            var key = new ReviewResponseKey(timeline.TimelineId, level.Key, target.TargetId);
            if (!_reviewResponses.TryGetValue(key, out var response))
            {
                response = BuildTargetResponse(target, covered, level.Key);
                _reviewResponses[key] = response;
            }
            ReviewTargets.Add(response);
        }
        ResolveReviewTarget();
    }

    /// <summary>
    /// Closes the running reading interval, adding its time to the target being read, and starts the next
    /// one while a target is still being read.
    /// </summary>
    private void FinishReviewInterval()
    {
        var now = DateTimeOffset.UtcNow;
        if (_reviewTargetEnteredUtc is { } entered && SelectedReviewTarget is { } target)
            target.AddElapsed(now - entered);
        _reviewTargetEnteredUtc = SelectedReviewTarget is null || IsReviewOverall ? null : now;
    }

    /// <summary>
    /// Stores the review so far as the open package's session: responses, answers, marks and where the
    /// reviewer is. Nothing is stored while a session is being restored or when no package is open.
    /// </summary>
    private void SaveReviewSession()
    {
        if (_reviewSpec is null || _isRestoringReviewSession || _reviewArtifactId == Guid.Empty || _reviewBookId == Guid.Empty)
            return;
        var responses = _reviewResponses
            .Where(pair => pair.Value.HasAnyResponse || pair.Value.Elapsed > TimeSpan.Zero)
            .Select(pair => new BetaReviewSessionResponse(
                pair.Key.TimelineId,
                pair.Key.LevelKey,
                pair.Key.TargetId,
                pair.Value.Comment,
                pair.Value.AnsweredScores(),
                Math.Max(0, (int)Math.Round(pair.Value.Elapsed.TotalSeconds))))
            .ToArray();
        var answers = ReviewOverallQuestions
            .Where(question => question.IsAnswered)
            .Select(question => new BetaReviewSessionQuestionAnswer(question.QuestionId, Guid.Empty, string.Empty, Guid.Empty, question.Answer))
            .Concat(_reviewResponses.SelectMany(pair => pair.Value.AnsweredQuestions()
                .Select(answer => new BetaReviewSessionQuestionAnswer(
                    answer.QuestionId, pair.Key.TimelineId, pair.Key.LevelKey, pair.Key.TargetId, answer.Text))))
            .ToArray();
        var annotations = _reviewAnnotations.Values
            .OrderBy(annotation => annotation.SceneId)
            .ThenBy(annotation => annotation.Start)
            .Select(annotation => new BetaReviewSessionAnnotation(
                annotation.AnnotationId,
                annotation.SceneId,
                annotation.Start,
                annotation.Length,
                annotation.Excerpt,
                annotation.Comment,
                annotation.Reaction))
            .ToArray();
        var existing = _project.BetaReviewSessions.Find(_reviewArtifactId, _reviewBookId);
        // Progress is kept per timeline and level: the entry for where the reviewer is now replaces the
        // older one for the same pair, and the others stay.
        var progress = (existing?.Progress ?? []).ToList();
        if (SelectedReviewTimeline is { } timeline && SelectedReviewLevel is { } level && SelectedReviewUnit is { } unit)
        {
            progress.RemoveAll(item => item.TimelineId == timeline.TimelineId && item.TargetLevelKey.Trim() == level.Key.Trim());
            progress.Add(new BetaReviewSessionProgress(timeline.TimelineId, level.Key, unit.SceneId));
        }
        _project.BetaReviewSessions.Save(new BetaReviewSession(
            _reviewArtifactId,
            _reviewBookId,
            ReviewerName,
            SelectedReviewTimeline?.TimelineId,
            SelectedReviewLevel?.Key ?? string.Empty,
            responses,
            answers,
            annotations,
            progress,
            existing?.DisplayPreferences ?? BetaReviewDisplayPreferences.Default));
        _requestFlush();
    }

    /// <summary>
    /// Brings back the stored session of the open package, if there is one: the reviewer's name, the
    /// responses and answers the package still asks for, the marks, and the timeline, level and scene the
    /// reviewer was at.
    /// </summary>
    private void RestoreReviewSession()
    {
        if (_reviewSpec is not { } spec || _project.BetaReviewSessions.Find(_reviewArtifactId, _reviewBookId) is not { } session)
            return;
        _isRestoringReviewSession = true;
        try
        {
            if (string.IsNullOrWhiteSpace(ReviewerName) && !string.IsNullOrWhiteSpace(session.ReaderName))
                ReviewerName = session.ReaderName.Trim();
            foreach (var stored in session.Responses)
            {
                var level = spec.TargetLevels.FirstOrDefault(item => item.Key == stored.TargetLevelKey);
                var target = level?.Targets.FirstOrDefault(item => item.TargetId == stored.TargetId);
                if (level is null || target is null)
                    continue;
                var response = BuildTargetResponse(target, target.SceneIds.Length, level.Key);
                response.Restore(stored.Comment, stored.MetricScores, TimeSpan.FromSeconds(Math.Max(0, stored.ReadingTimeSeconds)));
                _reviewResponses[new ReviewResponseKey(stored.TimelineId, level.Key, stored.TargetId)] = response;
            }
            foreach (var answer in session.QuestionAnswers)
            {
                if (answer.TargetId == Guid.Empty)
                {
                    if (ReviewOverallQuestions.FirstOrDefault(question => question.QuestionId == answer.QuestionId) is { } overall)
                        overall.Answer = answer.Text;
                    continue;
                }
                if (_reviewResponses.TryGetValue(new ReviewResponseKey(answer.TimelineId, answer.TargetLevelKey, answer.TargetId), out var response))
                    response.RestoreQuestionAnswers(new Dictionary<Guid, string> { [answer.QuestionId] = answer.Text });
            }
            foreach (var annotation in session.Annotations)
            {
                _reviewAnnotations[annotation.AnnotationId] = BuildReviewAnnotation(
                    annotation.AnnotationId,
                    annotation.SceneId,
                    annotation.Start,
                    annotation.Length,
                    annotation.Excerpt,
                    annotation.Comment,
                    annotation.Reaction);
            }
            if (ReviewLevels.FirstOrDefault(level => level.Key == session.ActiveTargetLevelKey) is { } savedLevel)
                SelectedReviewLevel = savedLevel;
            if (session.ActiveTimelineId is { } timelineId
                && ReviewTimelines.FirstOrDefault(timeline => timeline.TimelineId == timelineId) is { } savedTimeline)
            {
                SelectedReviewTimeline = savedTimeline;
                var progress = session.Progress.FirstOrDefault(item =>
                    item.TimelineId == timelineId && item.TargetLevelKey == (SelectedReviewLevel?.Key ?? string.Empty));
                if (progress is not null && ReviewUnits.FirstOrDefault(unit => unit.SceneId == progress.SceneId) is { } savedUnit)
                    SelectedReviewUnit = savedUnit;
            }
            RebuildSelectedUnitAnnotations();
        }
        finally
        {
            _isRestoringReviewSession = false;
        }
    }

    /// <summary>
    /// The line under the send button: what is still blank before the reviewed package goes back, or that
    /// everything is answered.
    /// </summary>
    private void RefreshReviewValidation()
    {
        var parts = new List<string>();
        if (IsReaderNameBlank)
            parts.Add(BetaReviewCompletionText.NameStillBlank);
        var requiredBlanks = ReviewGapGroups.SelectMany(group => group.Blanks).Count(blank => blank.IsRequired) + _untouchedRequiredCount;
        if (requiredBlanks > 0)
            parts.Add(BetaReviewCompletionText.RequiredStillBlank(requiredBlanks));
        var storyQuestions = ReviewOverallQuestions.Count(question => !question.IsAnswered);
        if (storyQuestions > 0)
            parts.Add(BetaReviewCompletionText.StoryQuestionsStillBlank(storyQuestions));
        ReviewValidationSummary = parts.Count == 0 ? BetaReviewCompletionText.EverythingAnswered : string.Join(" ", parts);
        OnPropertyChanged(nameof(HasRequiredReviewBlanks));
        OnPropertyChanged(nameof(ReviewExportLabel));
    }

    private static BetaFeedbackReaction TranslateReaction(ViewerReaderReaction reaction) => reaction switch
    {
        ViewerReaderReaction.LovedIt => BetaFeedbackReaction.LovedIt,
        ViewerReaderReaction.Confused => BetaFeedbackReaction.Confused,
        ViewerReaderReaction.FeltOff => BetaFeedbackReaction.FeltOff,
        _ => BetaFeedbackReaction.None,
    };

    private static ViewerReaderReaction ExportReaction(BetaFeedbackReaction reaction) => reaction switch
    {
        BetaFeedbackReaction.LovedIt => ViewerReaderReaction.LovedIt,
        BetaFeedbackReaction.Confused => ViewerReaderReaction.Confused,
        BetaFeedbackReaction.FeltOff => ViewerReaderReaction.FeltOff,
        _ => ViewerReaderReaction.None,
    };

    /// <summary>
    /// The reviewer's marks on the scene being read, as washes over its prose; a mark being resized shows
    /// at its previewed span.
    /// </summary>
    public IReadOnlyList<ProseWashSpan> ReviewMarkWashes
    {
        get
        {
            var washes = new List<ProseWashSpan>();
            foreach (var annotation in SelectedUnitAnnotations)
            {
                var (start, length) = _reviewMarkResizePreview is (var id, var previewStart, var previewLength) && id == annotation.AnnotationId
                    ? (previewStart, previewLength)
                    : (annotation.Start, annotation.Length);
                if (length <= 0)
                    continue;
                washes.Add(new ProseWashSpan(
                    start,
                    length,
                    ReaderMarkWash.BrushFor(false, annotation.IsReactionOnly).Color,
                    annotation.HasReaction ? BetaFeedbackReaderVocabularyDisplay.Label(annotation.Reaction) : "Your mark",
                    annotation.Comment.Trim()));
            }
            washes.Sort((first, second) => first.Start.CompareTo(second.Start));
            return washes;
        }
    }

    /// <summary>
    /// Marks a passage of the scene being read, as one undoable edit. Null when no scene is being read or
    /// the span is empty.
    /// </summary>
    public BetaReviewAnnotationVm? AddReviewAnnotation(int start, int length, string excerpt)
    {
        if (SelectedReviewUnit is not { } unit || length <= 0 || start < 0)
            return null;
        var annotation = BuildReviewAnnotation(Guid.NewGuid(), unit.SceneId, start, length, excerpt ?? string.Empty, string.Empty);
        ExecuteReviewEdit(
            () => { _reviewAnnotations[annotation.AnnotationId] = annotation; OnReviewMarksChanged(); },
            () => { _reviewAnnotations.Remove(annotation.AnnotationId); OnReviewMarksChanged(); });
        ShowAnnotateReviewHint = false;
        return annotation;
    }

    [RelayCommand]
    private void RemoveReviewAnnotation(BetaReviewAnnotationVm? annotation)
    {
        if (annotation is null || !_reviewAnnotations.ContainsKey(annotation.AnnotationId))
            return;
        ExecuteReviewEdit(
            () => { _reviewAnnotations.Remove(annotation.AnnotationId); OnReviewMarksChanged(); },
            () => { _reviewAnnotations[annotation.AnnotationId] = annotation; OnReviewMarksChanged(); });
    }

    /// <summary>
    /// Moves a mark's span within the scene being read, as one undoable edit; the excerpt follows the new
    /// span. A span outside the scene's text is refused.
    /// </summary>
    public void ResizeReviewAnnotation(Guid annotationId, int start, int length)
    {
        if (!_reviewAnnotations.TryGetValue(annotationId, out var annotation) || SelectedReviewUnit is not { } unit)
            return;
        if (start < 0 || length <= 0 || start + length > unit.Manuscript.Length)
            return;
        if (annotation.Start == start && annotation.Length == length)
            return;
        var (previousStart, previousLength, previousExcerpt) = (annotation.Start, annotation.Length, annotation.Excerpt);
        var excerpt = unit.Manuscript.Substring(start, length);
        ExecuteReviewEdit(
            () => { (annotation.Start, annotation.Length, annotation.Excerpt) = (start, length, excerpt); OnReviewMarksChanged(); },
            () => { (annotation.Start, annotation.Length, annotation.Excerpt) = (previousStart, previousLength, previousExcerpt); OnReviewMarksChanged(); });
    }

    /// <summary>Shows a mark at a span being dragged to, without changing the mark.</summary>
    public void PreviewReviewMarkResize(Guid annotationId, int start, int length)
    {
        _reviewMarkResizePreview = (annotationId, start, length);
        OnPropertyChanged(nameof(ReviewMarkWashes));
    }

    public void EndReviewMarkResizePreview()
    {
        if (_reviewMarkResizePreview is null)
            return;
        _reviewMarkResizePreview = null;
        OnPropertyChanged(nameof(ReviewMarkWashes));
    }

    private void OnReviewMarksChanged()
    {
        RebuildSelectedUnitAnnotations();
        OnReviewAnswerChanged(this, new PropertyChangedEventArgs(nameof(SelectedUnitAnnotations)));
        ExportReviewResponsesCommand.NotifyCanExecuteChanged();
    }
}
