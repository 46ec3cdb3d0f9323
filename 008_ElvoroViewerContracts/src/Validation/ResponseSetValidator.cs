/*
 * Checks one reader's response set against the artifact it answers, the package's books, the
 * review spec and the known scene ids, and throws InvalidDataException at the first failure.
 * Identity and version checks come first, then null checks on the required collections. It then
 * builds, once, the set of every target a reader could answer. The target-response,
 * question-answer and favorite checks all share that set. Annotations are checked only against
 * scene ids, and a null favorites collection is treated as absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elvoro.Viewer.Contracts.Review;

namespace Elvoro.Viewer.Contracts.Validation;

internal static class ResponseSetValidator
{
    public static void Validate(
        ViewerResponseSet responseSet,
        Guid entryResponseSetId,
        Guid artifactId,
        IReadOnlyCollection<ViewerArtifactBook> books,
        ViewerReviewSpec spec,
        IReadOnlySet<Guid> sceneIds)
    {
        ArgumentNullException.ThrowIfNull(responseSet);
        ArgumentNullException.ThrowIfNull(books);
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(sceneIds);
        // Only section version 2 is accepted.
        if (responseSet.SectionVersion != 2)
        {
            throw new InvalidDataException($"Viewer response set version {responseSet.SectionVersion} is unsupported.");
        }
        // An empty id is rejected even when the package entry's id is also empty.
        if (responseSet.ResponseSetId == Guid.Empty || responseSet.ResponseSetId != entryResponseSetId)
        {
            throw new InvalidDataException("Viewer response set identity does not match its package entry.");
        }
        if (responseSet.ArtifactId != artifactId)
        {
            throw new InvalidDataException("Viewer response set answers a different artifact.");
        }
        if (!books.Any(book => book.BookId == responseSet.BookId))
        {
            throw new InvalidDataException("Viewer response set names a book the package does not carry.");
        }
        // Favorites is missing from this check on purpose: ValidateFavorites accepts null as "no
        // favorites".
        if (responseSet.ReaderName == null || responseSet.TargetResponses == null ||
            responseSet.QuestionAnswers == null || responseSet.Annotations == null)
        {
            throw new InvalidDataException("Viewer response set is incomplete.");
        }
        // The keys are built once and shared by three checks. Contains and Distinct rely on the
        // key type's own equality.
        var targetKeys = BuildTargetKeys(spec);
        // ToHashSet collapses duplicate metric ids in the spec, so a metric answer only has to
        // name an id that exists.
        var metricIds = spec.Metrics.Select(metric => metric.MetricKeyId).ToHashSet();
        ValidateTargetResponses(responseSet, targetKeys, metricIds);
        ValidateQuestionAnswers(responseSet, spec, targetKeys);
        ValidateAnnotations(responseSet, sceneIds);
        ValidateFavorites(responseSet, spec, targetKeys);
    }

    /// <summary>
    /// Every target a reader could have answered: every timeline crossed
    /// with every target level's targets.
    /// </summary>
    private static HashSet<ViewerResponseTargetKey> BuildTargetKeys(ViewerReviewSpec spec)
    {
        var keys = new HashSet<ViewerResponseTargetKey>();
        foreach (var timeline in spec.Timelines)
        {
            foreach (var level in spec.TargetLevels)
            {
                foreach (var target in level.Targets)
                {
                    // The keys form a cross product. For example, 2 timelines and one level with 3
                    // targets give 6 keys, one for each timeline and target pair.
                    keys.Add(new ViewerResponseTargetKey(timeline.TimelineId, level.Key, target.TargetId));
                }
            }
        }
        return keys;
    }

    private static void ValidateTargetResponses(
        ViewerResponseSet responseSet,
        IReadOnlySet<ViewerResponseTargetKey> targetKeys,
        IReadOnlySet<Guid> metricIds)
    {
        foreach (var response in responseSet.TargetResponses)
        {
            // A negative reading time is rejected, while zero is allowed.
            if (response == null || response.Target == null || response.Comment == null ||
                response.MetricAnswers == null || response.ReadingTimeSeconds < 0)
            {
                throw new InvalidDataException("Viewer response set carries an incomplete target response.");
            }
            // A key with a null level key is rejected before the set lookup.
            if (response.Target.TargetLevelKey == null || !targetKeys.Contains(response.Target))
            {
                throw new InvalidDataException("Viewer response answers a target the review does not offer.");
            }
            foreach (var answer in response.MetricAnswers)
            {
                // A null Value counts as an unanswered metric and is allowed, but NaN and
                // infinities are rejected.
                if (answer == null || !metricIds.Contains(answer.MetricKeyId) || (answer.Value is { } value && !double.IsFinite(value)))
                {
                    throw new InvalidDataException("Viewer response metric answer is invalid.");
                }
            }
            // This runs after the loop has rejected null answers, so MetricKeyId is safe to read.
            // Each metric may be answered at most once per response.
            if (response.MetricAnswers.Select(answer => answer.MetricKeyId).Distinct().Count() != response.MetricAnswers.Length)
            {
                throw new InvalidDataException("Viewer response metric answer is invalid.");
            }
        }
        // Each target may have only one response across the whole set.
        if (responseSet.TargetResponses.Select(response => response.Target).Distinct().Count()
            != responseSet.TargetResponses.Length)
        {
            throw new InvalidDataException("Viewer response set answers one target more than once.");
        }
    }

    private static void ValidateQuestionAnswers(
        ViewerResponseSet responseSet,
        ViewerReviewSpec spec,
        IReadOnlySet<ViewerResponseTargetKey> targetKeys)
    {
        // ToDictionary throws ArgumentException if the spec repeats a question id.
        var questions = spec.Questions.ToDictionary(question => question.QuestionId);
        foreach (var answer in responseSet.QuestionAnswers)
        {
            if (answer == null || answer.Text == null || !questions.TryGetValue(answer.QuestionId, out var question))
            {
                throw new InvalidDataException("Viewer response answers a question the review does not ask.");
            }
            // The answer's target must match the question's declared
            // scope exactly: a whole-story question carries no target at
            // all; a level question carries a target of that level; a
            // target question carries its one target.
            var scopeMatches = question.ScopeKind == ViewerReviewQuestionScopeKind.WholeStory
                ? answer.Target == null
                : answer.Target is { TargetLevelKey: { } level } target && targetKeys.Contains(target)
                    && string.Equals(level, question.ScopeLevelKey, StringComparison.Ordinal)
                    && (question.ScopeKind != ViewerReviewQuestionScopeKind.Target || target.TargetId == question.ScopeTargetId);
            if (!scopeMatches)
            {
                throw new InvalidDataException("Viewer response question answer is outside its question's scope.");
            }
        }
        // A question may be answered once per target, so a level-scope question can have one
        // answer for each target in its level. A whole-story question, which has a null target,
        // can have only one.
        if (responseSet.QuestionAnswers.Select(answer => (answer.QuestionId, answer.Target)).Distinct().Count()
            != responseSet.QuestionAnswers.Length)
        {
            throw new InvalidDataException("Viewer response set answers one question more than once.");
        }
    }

    private static void ValidateAnnotations(ViewerResponseSet responseSet, IReadOnlySet<Guid> sceneIds)
    {
        foreach (var annotation in responseSet.Annotations)
        {
            // Start must be zero or more and Length must be positive, so an annotation spans at
            // least one position in a known scene.
            if (annotation == null || annotation.AnnotationId == Guid.Empty || annotation.Excerpt == null || annotation.Comment == null ||
                !sceneIds.Contains(annotation.SceneId) || annotation.Start < 0 || annotation.Length <= 0)
            {
                throw new InvalidDataException("Viewer reader annotation is invalid.");
            }
            // Enum.IsDefined rejects reaction values that match no declared member.
            if (!Enum.IsDefined(annotation.Reaction))
            {
                throw new InvalidDataException("Viewer reader annotation names a reaction that does not exist.");
            }
        }
        // Annotation ids must be unique within the set.
        if (responseSet.Annotations.Select(annotation => annotation.AnnotationId).Distinct().Count()
            != responseSet.Annotations.Length)
        {
            throw new InvalidDataException("Viewer reader annotation is invalid.");
        }
    }

    private static void ValidateFavorites(ViewerResponseSet responseSet, ViewerReviewSpec spec, IReadOnlySet<ViewerResponseTargetKey> targetKeys)
    {
        // A null favorites collection is accepted and treated as no favorites.
        if (responseSet.Favorites == null)
        {
            return;
        }
        // An empty array passes even when the review offers no favorites.
        if (!spec.OffersFavorites && responseSet.Favorites.Length != 0)
        {
            throw new InvalidDataException("Viewer response set carries favorites the review does not offer.");
        }
        foreach (var favorite in responseSet.Favorites)
        {
            // Favorites need the same complete, offered target key as target responses.
            if (favorite == null || favorite.Target == null || favorite.Target.TargetLevelKey == null ||
                !targetKeys.Contains(favorite.Target))
            {
                throw new InvalidDataException("Viewer reader favorite names a target the review does not offer.");
            }
        }
        // Each target may be marked as a favorite only once.
        if (responseSet.Favorites.Select(favorite => favorite.Target).Distinct().Count() != responseSet.Favorites.Length)
        {
            throw new InvalidDataException("Viewer response set marks one favorite target more than once.");
        }
    }
}
