/*
 * Checks a ViewerReviewSpec against its scene details and workspace timeline entries, throwing
 * InvalidDataException at the first broken rule. Validate checks timelines, then target levels,
 * then each level's targets through ValidateTargets, then metrics, then questions through
 * ValidateQuestions. ValidateQuestions relies on the level keys already being non-null and
 * distinct.
 */
using Elvoro.Viewer.Contracts.Review;
using Elvoro.Viewer.Contracts.Workspace;

namespace Elvoro.Viewer.Contracts.Validation;

internal static class ReviewSpecValidator
{
    /// <summary>
    /// With an empty TimelineId, this exact name marks the one whole-story timeline, which needs no
    /// matching workspace entry.
    /// </summary>
    private const string WholeStoryTimelineName = "All scenes";

    public static void Validate(
        ViewerReviewSpec spec,
        IReadOnlyCollection<ViewerSceneDetail> sceneDetails,
        WorkspaceViewerSnapshot workspace)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Null catalogue arrays fail here, so the later checks can enumerate all four arrays.
        if (spec.Timelines == null || spec.TargetLevels == null || spec.Metrics == null
            || spec.Questions == null)
        {
            throw new InvalidDataException("Viewer review specification is incomplete.");
        }

        var sceneIds = sceneDetails.Select(scene => scene.SceneId).ToHashSet();
        // Only workspace timelines with a non-blank custom title can be cited. ToDictionary throws
        // ArgumentException if two such entries share a TimelineId.
        var namedTimelines = workspace.TimelineEntries
            .Where(timeline => !string.IsNullOrWhiteSpace(timeline.CustomTitle))
            .ToDictionary(timeline => timeline.TimelineId);
        int wholeStoryCount = spec.Timelines.Count(timeline => timeline is not null
            && timeline.TimelineId == Guid.Empty
            && string.Equals(timeline.Name, WholeStoryTimelineName, StringComparison.Ordinal));
        // A whole-story entry must be alone. Timelines [{Empty, "All scenes", [s1, s2]}] passes,
        // but adding any second timeline gives count 1 with Length 2 and throws. Every other
        // timeline needs a titled workspace entry with the same id and an ordinally equal
        // CustomTitle. A null timeline makes Any true first, so the id-uniqueness Select never
        // reads null.
        if (wholeStoryCount > 1 || (wholeStoryCount == 1 && spec.Timelines.Length != 1) || spec.Timelines.Any(timeline => timeline is null
                || string.IsNullOrWhiteSpace(timeline.Name)
                || timeline.SceneIds is not { Length: > 0 }
                || timeline.SceneIds.Distinct().Count() != timeline.SceneIds.Length
                || timeline.SceneIds.Any(sceneId => !sceneIds.Contains(sceneId))
                || ((timeline.TimelineId != Guid.Empty
                        || !string.Equals(timeline.Name, WholeStoryTimelineName, StringComparison.Ordinal))
                    && (!namedTimelines.TryGetValue(timeline.TimelineId, out var workspaceTimeline)
                        || !string.Equals(workspaceTimeline.CustomTitle, timeline.Name, StringComparison.Ordinal))))
            || spec.Timelines.Select(timeline => timeline.TimelineId).Distinct().Count()
                != spec.Timelines.Length)
        {
            throw new InvalidDataException("Viewer review timeline catalogue is invalid.");
        }

        // Level keys must be non-blank and ordinally distinct, which ValidateQuestions needs for
        // its lookup. Each level needs at least one target.
        if (spec.TargetLevels.Length == 0 || spec.TargetLevels.Any(level => level is null
                || string.IsNullOrWhiteSpace(level.Key)
                || string.IsNullOrWhiteSpace(level.Name)
                || level.Targets is not { Length: > 0 })
            || spec.TargetLevels.Select(level => level.Key).Distinct(StringComparer.Ordinal).Count()
                != spec.TargetLevels.Length)
        {
            throw new InvalidDataException("Viewer review target levels are invalid.");
        }

        // Targets are checked one level at a time, so a target id may repeat across levels but not
        // within one.
        foreach (var level in spec.TargetLevels)
            ValidateTargets(level.Targets, sceneIds);

        // Minimum must be strictly below Maximum, so bounds of 0 and 0 fail. Metric key ids must
        // be distinct.
        if (spec.Metrics.Any(metric => metric is null
                || metric.MetricKeyId == Guid.Empty
                || string.IsNullOrWhiteSpace(metric.Name)
                || !double.IsFinite(metric.Minimum)
                || !double.IsFinite(metric.Maximum)
                || metric.Minimum >= metric.Maximum)
            || spec.Metrics.Select(metric => metric.MetricKeyId).Distinct().Count()
                != spec.Metrics.Length)
        {
            throw new InvalidDataException("Viewer review metric catalogue is invalid.");
        }
        ValidateQuestions(spec);
    }

    /// <summary>
    /// Rejects the whole level on its first bad target. A Scene target must list only its own id:
    /// TargetId X with SceneIds [X] passes, while [X, Y] or [Y] fails. StoryPath may be empty but
    /// not null.
    /// </summary>
    private static void ValidateTargets(
        IEnumerable<ViewerReviewTargetSpec> targets,
        ISet<Guid> sceneIds)
    {
        ViewerReviewTargetSpec[] array = targets.ToArray();
        if (array.Any(target => target is null
                || target.TargetId == Guid.Empty
                || !Enum.IsDefined(target.Kind)
                || string.IsNullOrWhiteSpace(target.Title)
                || target.StoryPath is null
                || target.SceneIds is not { Length: > 0 }
                || target.SceneIds.Distinct().Count() != target.SceneIds.Length
                || target.SceneIds.Any(sceneId => !sceneIds.Contains(sceneId))
                || (target.Kind == ViewerReviewTargetKind.Scene
                    && (target.SceneIds.Length != 1 || target.SceneIds[0] != target.TargetId)))
            || array.Select(target => target.TargetId).Distinct().Count() != array.Length)
        {
            throw new InvalidDataException("Viewer review target catalogue is invalid.");
        }
    }

    private static void ValidateQuestions(ViewerReviewSpec spec)
    {
        // This lookup can be built here because Validate has already rejected null or duplicate
        // level keys.
        var levels = spec.TargetLevels.ToDictionary(level => level.Key, StringComparer.Ordinal);
        foreach (ViewerReviewQuestionSpec question in spec.Questions)
        {
            if (question is null || question.QuestionId == Guid.Empty
                || string.IsNullOrWhiteSpace(question.Prompt)
                || !Enum.IsDefined(question.AnswerKind)
                || !Enum.IsDefined(question.ScopeKind)
                || question.ScopeLevelKey is null)
            {
                throw new InvalidDataException("Viewer review question catalogue is invalid.");
            }

            // WholeStory needs an empty key and an empty target id. Level needs a known key and an
            // empty target id. Target needs a known key whose level contains ScopeTargetId.
            // ValidateTargets rejects empty target ids, so a Target question with an empty
            // ScopeTargetId fails.
            bool scopeIsValid = question.ScopeKind switch
            {
                ViewerReviewQuestionScopeKind.WholeStory =>
                    question.ScopeLevelKey.Length == 0
                    && question.ScopeTargetId == Guid.Empty,
                ViewerReviewQuestionScopeKind.Level =>
                    levels.ContainsKey(question.ScopeLevelKey)
                    && question.ScopeTargetId == Guid.Empty,
                ViewerReviewQuestionScopeKind.Target =>
                    levels.TryGetValue(question.ScopeLevelKey, out var level)
                    && level.Targets.Any(target => target.TargetId == question.ScopeTargetId),
                _ => false
            };
            if (!scopeIsValid)
                throw new InvalidDataException("Viewer review question scope is invalid.");
        }

        // Duplicate question ids are checked after the loop, which has already rejected null
        // entries.
        if (spec.Questions.Select(question => question.QuestionId).Distinct().Count()
            != spec.Questions.Length)
        {
            throw new InvalidDataException("Viewer review question catalogue is invalid.");
        }
    }
}
