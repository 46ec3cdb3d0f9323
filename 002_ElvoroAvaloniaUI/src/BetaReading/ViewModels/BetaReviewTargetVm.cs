using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.BetaReading;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// The reviewer's response to one target of the review package (a scene or a folder on one level): the
/// metric scores, the free comment, the answers to the target's own questions, and the reading time spent
/// on it.
/// </summary>
public sealed partial class BetaReviewTargetVm : ObservableObject
{
    public BetaReviewTargetVm(
        Guid targetId,
        BetaFeedbackTargetKind kind,
        string title,
        string storyPath,
        int coveredSceneCount,
        IEnumerable<BetaReviewMetricVm> metrics,
        IReadOnlyList<BetaReviewQuestionVm> questions)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(questions);
        TargetId = targetId;
        Kind = kind;
        Title = title ?? string.Empty;
        StoryPath = storyPath ?? string.Empty;
        CoveredSceneCount = coveredSceneCount;
        Metrics = metrics.ToArray();
        Questions = questions;
        // A score or an answer changes what this response holds, so its listeners hear of it through the
        // response itself.
        foreach (var metric in Metrics)
            metric.PropertyChanged += OnPartChanged;
        foreach (var question in Questions)
            question.PropertyChanged += OnPartChanged;
    }

    public Guid TargetId { get; }

    public BetaFeedbackTargetKind Kind { get; }

    public string Title { get; }

    public string StoryPath { get; }

    /// <summary>How many scenes of the package the target spans.</summary>
    public int CoveredSceneCount { get; }

    public IReadOnlyList<BetaReviewMetricVm> Metrics { get; }

    public IReadOnlyList<BetaReviewQuestionVm> Questions { get; }

    public bool HasQuestions => Questions.Count > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAnyResponse))]
    private string _comment = string.Empty;

    /// <summary>The reading time spent on this target so far.</summary>
    public TimeSpan Elapsed { get; private set; }

    /// <summary>True once anything is scored, commented or answered; reading time alone is no response.</summary>
    public bool HasAnyResponse =>
        !string.IsNullOrWhiteSpace(Comment)
        || Metrics.Any(metric => metric.HasScore)
        || Questions.Any(question => question.IsAnswered);

    public IReadOnlyList<BetaReviewMetricVm> MissingRequiredMetrics =>
        Metrics.Where(metric => metric.IsRequired && !metric.HasScore).ToArray();

    public IReadOnlyList<BetaReviewMetricVm> MissingOptionalMetrics =>
        Metrics.Where(metric => !metric.IsRequired && !metric.HasScore).ToArray();

    public IReadOnlyList<BetaReviewQuestionVm> MissingQuestions =>
        Questions.Where(question => !question.IsAnswered).ToArray();

    /// <summary>Adds a finished reading interval; a negative span adds nothing.</summary>
    public void AddElapsed(TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero)
            return;
        Elapsed += interval;
    }

    /// <summary>
    /// Puts back a stored response: the comment, the scores of the metrics this target still asks for (others
    /// are dropped), and the reading time.
    /// </summary>
    public void Restore(string comment, IReadOnlyList<MetricScore> scores, TimeSpan elapsed)
    {
        ArgumentNullException.ThrowIfNull(scores);
        Comment = comment ?? string.Empty;
        foreach (var metric in Metrics)
        {
            var score = scores.FirstOrDefault(candidate => candidate.MetricKeyId == metric.MetricKeyId);
            metric.Score = score?.Value;
        }
        Elapsed = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
    }

    /// <summary>Puts back stored answers by question id; answers to questions this target no longer asks are dropped.</summary>
    public void RestoreQuestionAnswers(IReadOnlyDictionary<Guid, string> answers)
    {
        ArgumentNullException.ThrowIfNull(answers);
        foreach (var question in Questions)
        {
            if (answers.TryGetValue(question.QuestionId, out var text))
                question.Answer = text ?? string.Empty;
        }
    }

    /// <summary>The scores given so far, in the metrics' order.</summary>
    public IReadOnlyList<MetricScore> AnsweredScores() =>
        Metrics.Where(metric => metric.Score is not null)
            .Select(metric => new MetricScore(metric.MetricKeyId, metric.Score!.Value))
            .ToArray();

    /// <summary>The answered questions with their trimmed text, in the questions' order.</summary>
    public IReadOnlyList<(Guid QuestionId, string Text)> AnsweredQuestions() =>
        Questions.Where(question => question.IsAnswered)
            .Select(question => (question.QuestionId, question.Answer.Trim()))
            .ToArray();

    private void OnPartChanged(object? sender, PropertyChangedEventArgs e) =>
        OnPropertyChanged(nameof(HasAnyResponse));
}
