/*
 * Keeps beta review sessions in memory, at most one per artifact and book pair. Save validates a
 * session in full and builds a normalized copy before it changes the list. That copy has trimmed
 * reader name and level keys, fresh arrays for responses, answers, annotations and progress, and
 * empty strings in place of null. The copy then either replaces the entry with the same pair or is
 * appended. Find and Remove match on the same artifact and book pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// Application-shell store for prepared beta-reading review work. It keeps the
/// store in memory and validates identity and normalization rules on save.
/// </summary>
public sealed class BetaReviewSessionManager
{
    /// <summary>
    /// Only Save adds entries, and it replaces any entry with a matching pair, so each artifact and
    /// book pair appears at most once.
    /// </summary>
    private readonly List<BetaReviewSession> _sessions = [];

    /// <summary>
    /// This exposes the backing list itself behind a read-only type, so callers see later saves,
    /// removals and clears.
    /// </summary>
    public IReadOnlyList<BetaReviewSession> Sessions => _sessions;

    /// <summary>
    /// Returns null when no stored session matches both identifiers.
    /// </summary>
    public BetaReviewSession? Find(Guid artifactId, Guid bookId) =>
        _sessions.FirstOrDefault(session => session.ArtifactId == artifactId && session.BookId == bookId);

    public void Save(BetaReviewSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Validation runs before the list is touched, so a session that throws leaves the store
        // unchanged.
        var owned = ValidateAndOwn(session);
        var existingIndex = _sessions.FindIndex(
            existing => existing.ArtifactId == owned.ArtifactId && existing.BookId == owned.BookId);
        // A new pair is appended at the end. An existing pair is overwritten at its own index,
        // which keeps its position in Sessions.
        if (existingIndex < 0)
        {
            _sessions.Add(owned);
        }
        else
        {
            _sessions[existingIndex] = owned;
        }
    }

    /// <summary>
    /// Returns true only if a session with that pair was stored.
    /// </summary>
    public bool Remove(Guid artifactId, Guid bookId) =>
        _sessions.RemoveAll(session => session.ArtifactId == artifactId && session.BookId == bookId) > 0;

    public void Clear() => _sessions.Clear();

    /// <summary>
    /// Throws on the first rule a session breaks and otherwise returns a copy. The caller's session
    /// and its lists are not modified.
    /// </summary>
    private static BetaReviewSession ValidateAndOwn(BetaReviewSession session)
    {
        if (session.ArtifactId == Guid.Empty)
        {
            throw new DomainValidationException("Beta review session artifact identity must not be empty.");
        }

        if (session.BookId == Guid.Empty)
        {
            throw new DomainValidationException("Beta review session book identity must not be empty.");
        }

        // Missing required members throw ArgumentNullException, not DomainValidationException.
        ArgumentNullException.ThrowIfNull(session.ReaderName);
        ArgumentNullException.ThrowIfNull(session.ActiveTargetLevelKey);
        ArgumentNullException.ThrowIfNull(session.Responses);
        ArgumentNullException.ThrowIfNull(session.QuestionAnswers);
        ArgumentNullException.ThrowIfNull(session.Annotations);
        ArgumentNullException.ThrowIfNull(session.Progress);
        ArgumentNullException.ThrowIfNull(session.DisplayPreferences);

        // The key set holds timeline id, trimmed level key and target id, so two responses count
        // as duplicates when these match after trimming.
        var responseKeys = new HashSet<(Guid, string, Guid)>();
        var ownedResponses = new BetaReviewSessionResponse[session.Responses.Count];
        for (var index = 0; index < session.Responses.Count; index++)
        {
            var response = session.Responses[index]
                ?? throw new DomainValidationException("Beta review session response must not be null.");
            ValidateResponse(response, responseKeys);
            // ValidateResponse has already ruled out a blank level key, so Trim is safe here. A
            // null comment is allowed and stored as empty. Scores are copied into a new array.
            ownedResponses[index] = response with
            {
                TargetLevelKey = response.TargetLevelKey.Trim(),
                Comment = response.Comment ?? string.Empty,
                MetricScores = response.MetricScores.ToArray()
            };
        }

        // The key set holds question, timeline, trimmed level key and target, so one question may
        // be answered once for each distinct scope.
        var questionAnswerKeys = new HashSet<(Guid, Guid, string, Guid)>();
        var ownedQuestionAnswers = new BetaReviewSessionQuestionAnswer[session.QuestionAnswers.Count];
        for (var index = 0; index < session.QuestionAnswers.Count; index++)
        {
            var answer = session.QuestionAnswers[index]
                ?? throw new DomainValidationException("Beta review session question answer must not be null.");
            ValidateQuestionAnswer(answer, questionAnswerKeys);
            ownedQuestionAnswers[index] = answer with
            {
                TargetLevelKey = answer.TargetLevelKey.Trim()
            };
        }

        var annotationIds = new HashSet<Guid>();
        var ownedAnnotations = new BetaReviewSessionAnnotation[session.Annotations.Count];
        for (var index = 0; index < session.Annotations.Count; index++)
        {
            var annotation = session.Annotations[index]
                ?? throw new DomainValidationException("Beta review session annotation must not be null.");
            ValidateAnnotation(annotation, annotationIds);
            // Annotations are only validated and are stored unchanged.
            ownedAnnotations[index] = annotation;
        }

        var progressKeys = new HashSet<(Guid, string)>();
        var ownedProgress = new BetaReviewSessionProgress[session.Progress.Count];
        for (var index = 0; index < session.Progress.Count; index++)
        {
            var progress = session.Progress[index]
                ?? throw new DomainValidationException("Beta review session progress must not be null.");
            // A progress entry needs a scene and a level key (an empty timeline id is the
            // package's whole-story route); keys differing only in surrounding spaces count as
            // duplicates.
            if (progress.SceneId == Guid.Empty
                || string.IsNullOrWhiteSpace(progress.TargetLevelKey))
            {
                throw new DomainValidationException("Beta review session progress has an incomplete identity.");
            }

            var key = (progress.TimelineId, progress.TargetLevelKey.Trim());
            if (!progressKeys.Add(key))
            {
                throw new DomainValidationException("Beta review session progress identity is duplicated.");
            }

            // The trimmed key used for the duplicate check is also the key stored on the copy.
            ownedProgress[index] = progress with { TargetLevelKey = key.Item2 };
        }

        var displayPreferences = session.DisplayPreferences;
        // NaN and infinities fail the finiteness test. Zero passes, so a dimension of 0 is
        // accepted.
        if (!double.IsFinite(displayPreferences.FontSize)
            || !double.IsFinite(displayPreferences.LineHeight)
            || !double.IsFinite(displayPreferences.PageWidth)
            || displayPreferences.FontSize < 0d
            || displayPreferences.LineHeight < 0d
            || displayPreferences.PageWidth < 0d)
        {
            throw new DomainValidationException("Beta review display dimensions must be finite and non-negative.");
        }

        return session with
        {
            ReaderName = session.ReaderName.Trim(),
            ActiveTargetLevelKey = session.ActiveTargetLevelKey.Trim(),
            Responses = ownedResponses,
            QuestionAnswers = ownedQuestionAnswers,
            Annotations = ownedAnnotations,
            Progress = ownedProgress,
            DisplayPreferences = displayPreferences with
            {
                FontFamily = displayPreferences.FontFamily ?? string.Empty,
                ThemeKey = displayPreferences.ThemeKey ?? string.Empty,
                AmbientEffectKey = displayPreferences.AmbientEffectKey ?? string.Empty
            }
        };
    }

    private static void ValidateQuestionAnswer(
        BetaReviewSessionQuestionAnswer answer,
        ISet<(Guid QuestionId, Guid TimelineId, string LevelKey, Guid TargetId)> knownKeys)
    {
        if (answer.QuestionId == Guid.Empty)
        {
            throw new DomainValidationException("Beta review session question identity must not be empty.");
        }

        ArgumentNullException.ThrowIfNull(answer.Text);
        ArgumentNullException.ThrowIfNull(answer.TargetLevelKey);
        // A null key was rejected above, so trimming cannot fail. A key of only spaces trims to
        // empty and counts as no level.
        var levelKey = answer.TargetLevelKey.Trim();
        // An answer is either fully global (no target, no timeline, no level) or fully targeted
        // (a target and a level, on a named route or the whole-story route's empty id); any mix
        // is rejected.
        var global = answer.TargetId == Guid.Empty
            && answer.TimelineId == Guid.Empty
            && levelKey.Length == 0;
        var targeted = answer.TargetId != Guid.Empty
            && levelKey.Length > 0;
        // For example, a target id with a level key of "  " trims to empty and so is neither
        // global nor targeted, and it throws. A timeline id with no target also throws.
        if (!global && !targeted)
        {
            throw new DomainValidationException(
                "Beta review session question answer has an incomplete scope.");
        }

        if (!knownKeys.Add((answer.QuestionId, answer.TimelineId, levelKey, answer.TargetId)))
        {
            throw new DomainValidationException(
                "Beta review session question answer identity is duplicated.");
        }
    }

    private static void ValidateAnnotation(
        BetaReviewSessionAnnotation annotation,
        ISet<Guid> knownIds)
    {
        // Annotations are checked for a nonzero id and scene, a start of zero or more and a length
        // of one or more. No end offset is checked against scene text here.
        if (annotation.AnnotationId == Guid.Empty)
        {
            throw new DomainValidationException("Beta review session annotation identity must not be empty.");
        }

        if (annotation.SceneId == Guid.Empty)
        {
            throw new DomainValidationException("Beta review session annotation scene identity must not be empty.");
        }

        if (annotation.Start < 0)
        {
            throw new DomainValidationException("Beta review session annotation offset must not be negative.");
        }

        if (annotation.Length < 1)
        {
            throw new DomainValidationException(
                "Beta review session annotation must cover at least one character.");
        }

        ArgumentNullException.ThrowIfNull(annotation.Excerpt);
        ArgumentNullException.ThrowIfNull(annotation.Comment);

        // Ids must be unique across the whole session, not just within one scene.
        if (!knownIds.Add(annotation.AnnotationId))
        {
            throw new DomainValidationException("Beta review session annotation identity is duplicated.");
        }
    }

    private static void ValidateResponse(
        BetaReviewSessionResponse response,
        ISet<(Guid, string, Guid)> knownKeys)
    {
        // An empty timeline id is the package's whole-story route.
        if (response.TargetId == Guid.Empty
            || string.IsNullOrWhiteSpace(response.TargetLevelKey))
        {
            throw new DomainValidationException("Beta review session response has an incomplete identity.");
        }

        if (response.ReadingTimeSeconds < 0)
        {
            throw new DomainValidationException("Beta review session reading time must not be negative.");
        }

        ArgumentNullException.ThrowIfNull(response.MetricScores);
        // This null check must come before the distinct check below, because selecting MetricKeyId
        // from a null score would throw NullReferenceException.
        if (response.MetricScores.Any(score => score is null))
        {
            throw new DomainValidationException("Beta review session metric score must not be null.");
        }

        // For example, two scores with the same MetricKeyId give one distinct id against a count
        // of two, and the response is rejected.
        if (response.MetricScores.Select(score => score.MetricKeyId).Distinct().Count() != response.MetricScores.Count)
        {
            throw new DomainValidationException(
                "Beta review session metric identity is duplicated within a response.");
        }

        // The level key is trimmed here so that keys differing only in surrounding spaces collide
        // in the shared set.
        var key = (response.TimelineId, response.TargetLevelKey.Trim(), response.TargetId);

        if (!knownKeys.Add(key))
        {
            throw new DomainValidationException("Beta review session response identity is duplicated.");
        }
    }
}
