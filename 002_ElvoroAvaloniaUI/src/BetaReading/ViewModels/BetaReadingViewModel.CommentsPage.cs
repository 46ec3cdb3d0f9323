using Avalonia.Media;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.Shell;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

// The Comments page: every scoped place's typed comments and marked passages as comment groups, hung on the
// manuscript tree, with the whole-story questions on their own node and places no longer in the story apart.
public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    /// <summary>
    /// Builds the comments page over the scoped buckets. Null when the scope holds no comment, mark or
    /// answer at all; when the disposition or reaction filter hides everything, the page stays and says so.
    /// </summary>
    /// <param name="previousOpenGroups">Each group's open state before the rebuild, so a surviving group
    /// reopens as it was; a new group starts open.</param>
    private BetaCommentsPageVm? BuildCommentsPage(
        IReadOnlyList<FeedbackBucket> buckets,
        IReadOnlyList<string> scopedReaders,
        IReadOnlyDictionary<BetaCommentGroupKey, bool> previousOpenGroups)
    {
        var brushes = scopedReaders
            .Where(reader => !string.IsNullOrWhiteSpace(reader))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(reader => reader, reader => (IBrush)new SolidColorBrush(BetaReaderPalette.ColorFor(reader)), StringComparer.OrdinalIgnoreCase);
        var annotationsByScene = BuildAnnotationRowsByScene(_resultsSelectedGroupIds);
        var (entireQuestions, questionsByPlace, rawAnswerCount) = BuildQuestionCards(_resultsSelectedGroupIds);

        var hasAnyFeedback = rawAnswerCount > 0
            || annotationsByScene.Count > 0
            || buckets.Any(bucket => bucket.Entries.Any(entry => !string.IsNullOrWhiteSpace(entry.Comment)));
        if (!hasAnyFeedback)
        {
            return null;
        }

        var placed = new List<BetaCommentGroupVm>();
        var lost = new List<BetaCommentGroupVm>();
        // A target can sit in more than one bucket; its group is built once.
        var seen = new HashSet<BetaCommentGroupKey>();
        foreach (var bucket in buckets)
        {
            var key = new BetaCommentGroupKey(bucket.TargetId, bucket.FolderTargetId is not null);
            if (!seen.Add(key))
            {
                continue;
            }
            Guid? sceneId = bucket.FolderTargetId is null ? bucket.TargetId : null;
            var comments = bucket.Entries
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Comment))
                .Select(entry => BuildCommentRow(entry, string.Empty, sceneId, brushes))
                .Where(row => MatchesDispositionFilter(row.Disposition) && MatchesFlagFilter(row.Reaction))
                .ToList();
            var annotations = AnnotationsForBucket(annotationsByScene, bucket.TargetId, bucket.FolderTargetId)
                .Where(row => MatchesDispositionFilter(row.Disposition) && MatchesFlagFilter(row.Reaction))
                .ToList();
            if (comments.Count == 0 && annotations.Count == 0)
            {
                continue;
            }
            var group = new BetaCommentGroupVm(
                key,
                string.IsNullOrWhiteSpace(bucket.Title) ? bucket.Target.Title : bucket.Title,
                comments,
                previousOpenGroups.TryGetValue(key, out var wasOpen) ? wasOpen : true,
                CreateBucketTargetResult(bucket),
                annotations);
            (bucket.Target.IsAvailable ? placed : lost).Add(group);
        }

        var root = BuildCommentStructure(placed.ToLookup(group => group.Key), questionsByPlace);
        var wholeStoryNode = entireQuestions.Count == 0
            ? null
            : new BetaCommentNodeVm(
                WholeStoryNodeKey,
                WholeStoryNodeTitle,
                string.Empty,
                Array.Empty<BetaCommentNodeVm>(),
                Array.Empty<BetaCommentGroupVm>(),
                BetaCommentNodeKind.WholeStory,
                questions: entireQuestions);
        var groups = placed.Concat(lost).ToList();
        var answerCount = entireQuestions.Concat(questionsByPlace.Values.SelectMany(cards => cards)).Sum(card => card.Answers.Count);
        return new BetaCommentsPageVm(
            root,
            groups.Sum(group => group.CommentCount),
            _commentsNodeKey,
            _commentsTreeWidth,
            ApplyCommentsTreeWidth,
            _commentsDispositionFilter,
            ApplyCommentsDispositionFilter,
            _commentsFlagFilter,
            ApplyCommentsFlagFilter,
            groups.Sum(group => group.ReactionCount),
            wholeStoryNode,
            answerCount,
            BuildCommentsFilterDiagnostic(),
            BuildLostPlaceStructure(lost));
    }
}
