/*
 * Reads a reviewed viewer package from a file path or a stream and turns each response set in it
 * into import records. The path overload opens the file and hands the stream to the stream
 * overload. That overload opens the archive, copies the valid scene and folder ids into hash sets,
 * and translates each response set in the order the archive lists them. Translate looks up each
 * response's target in the book's review spec, checks metric answers against the registry, and
 * counts bad scores, unknown metrics and targets outside the valid ids. Lookups of books, levels,
 * targets and question prompts throw when nothing matches, while unknown metrics are only counted.
 */
namespace Elvoro.Persistence.ViewerArtifact
{
    using Elvoro.AppDomain.BetaReading;
    using Elvoro.AppDomain.Metrics;
    using Elvoro.Viewer.Contracts;
    using Elvoro.Viewer.Contracts.Review;

    public static class ReviewedPackageReader
    {
        /// <summary>
        /// Replaces a reader name that is null, empty or only whitespace.
        /// </summary>
        public const string UnnamedReaderText = "Unnamed reader";
        public static ReviewedPackageImport Read(
            string packagePath,
            IReadOnlyCollection<Guid> validSceneIds,
            IReadOnlyCollection<Guid> validFolderIds,
            MetricRegistry metricRegistry)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
            // The file stream is disposed when this method returns, so the stream overload must
            // finish all reading before then.
            using var stream = File.OpenRead(packagePath);
            return Read(stream, validSceneIds, validFolderIds, metricRegistry);
        }

        public static ReviewedPackageImport Read(
            Stream packageStream,
            IReadOnlyCollection<Guid> validSceneIds,
            IReadOnlyCollection<Guid> validFolderIds,
            MetricRegistry metricRegistry)
        {
            ArgumentNullException.ThrowIfNull(packageStream);
            ArgumentNullException.ThrowIfNull(validSceneIds);
            ArgumentNullException.ThrowIfNull(validFolderIds);
            ArgumentNullException.ThrowIfNull(metricRegistry);

            // The archive is disposed at the end of the method, after every response set has been
            // read and translated.
            using var archive = ViewerArtifactArchive.Open(packageStream, leaveArchiveOpen: true);
            // Copying into hash sets gives constant-time membership checks on each response and
            // favorite; duplicate ids in the inputs collapse.
            var sceneIds = validSceneIds.ToHashSet();
            var folderIds = validFolderIds.ToHashSet();
            // ToArray forces every translation to run while the archive is still open.
            var responseSets = archive.ResponseSetIds
                .Select(identity => Translate(archive, archive.ReadResponseSet(identity), sceneIds, folderIds, metricRegistry))
                .ToArray();
            return new ReviewedPackageImport(
                archive.Manifest.ArtifactId,
                archive.Manifest.ProjectDisplayName,
                responseSets);
        }

        private static ReviewedResponseSet Translate(
            ViewerArtifactArchive archive,
            ViewerResponseSet responseSet,
            IReadOnlySet<Guid> sceneIds,
            IReadOnlySet<Guid> folderIds,
            MetricRegistry metricRegistry)
        {
            // The spec is read again for each response set, even when several sets share a book.
            var responseSpec = archive.ReadReviewSpec(responseSet.BookId);
            // Single throws unless the manifest lists exactly one book with this id.
            var workspaceName = archive.Manifest.Books.Single(book => book.BookId == responseSet.BookId).Name;
            // For example, "  Reader 3 " becomes "Reader 3", and "   " becomes the unnamed-reader
            // text.
            var readerName = string.IsNullOrWhiteSpace(responseSet.ReaderName)
                ? UnnamedReaderText
                : responseSet.ReaderName.Trim();
            // ToDictionary throws if the spec repeats a timeline id, and the same holds for level
            // keys and metric key ids below.
            var routeNames = responseSpec.Timelines.ToDictionary(
                timeline => timeline.TimelineId,
                timeline => timeline.Name);

            // Level keys are matched case-sensitively, so a response's level key must match the
            // spec exactly.
            var levels = responseSpec.TargetLevels.ToDictionary(
                level => level.Key,
                level => level,
                StringComparer.Ordinal);
            var metricKeys = metricRegistry.Keys.Items.ToDictionary(
                key => key.Id.Value,
                key => key);
            var feedbackEntries = new List<BetaFeedbackEntry>();
            var invalidScoreCount = 0;
            var unsupportedTargetCount = 0;
            var unknownMetricIds = new HashSet<Guid>();
            // Groups the responses on unlisted targets by the target's GUID text, with one orphan
            // record per target.
            var orphanGroups = new Dictionary<string, BetaFeedbackImportOrphan>(StringComparer.OrdinalIgnoreCase);
            foreach (var response in responseSet.TargetResponses)
            {
                // The indexer throws if the response names a level that the spec lacks.
                var level = levels[response.Target.TargetLevelKey];
                var target = level.Targets.Single(candidate => candidate.TargetId == response.Target.TargetId);
                var isSnapshotScene = sceneIds.Contains(target.TargetId);
                var isSnapshotFolder = folderIds.Contains(target.TargetId);
                // A target that is neither a valid scene nor a valid folder is still imported
                // below, and is also recorded here as an orphan.
                if (!isSnapshotScene && !isSnapshotFolder)
                {
                    unsupportedTargetCount++;
                    var key = target.TargetId.ToString("D");
                    // For the first response on a target the count starts at 1, and each later
                    // response replaces the record with the count raised by one.
                    orphanGroups[key] = orphanGroups.TryGetValue(key, out var orphan)
                        ? orphan with { ResponseCount = orphan.ResponseCount + 1 }
                        : new BetaFeedbackImportOrphan(key, target.Title, target.StoryPath, 1);
                }
                var scores = new List<MetricScore>();
                foreach (var answer in response.MetricAnswers)
                {
                    // Unanswered metrics are skipped without being counted anywhere.
                    if (answer.Value is not { } value)
                        continue;
                    if (!metricKeys.TryGetValue(answer.MetricKeyId, out var metricKey))
                    {
                        // The set counts each unknown metric id once, however many answers use it.
                        unknownMetricIds.Add(answer.MetricKeyId);
                        continue;
                    }
                    // The range is inclusive: with Min 1 and Max 5, a 5 is kept and a 6 is counted
                    // as invalid and dropped.
                    if (value < metricKey.Min || value > metricKey.Max)
                    {
                        invalidScoreCount++;
                        continue;
                    }
                    scores.Add(new MetricScore(answer.MetricKeyId, value));
                }
                // The kind comes from the valid-id sets first. The target's own kind from the
                // package is used only for orphans.
                feedbackEntries.Add(new BetaFeedbackEntry(
                    target.TargetId,
                    isSnapshotScene
                        ? BetaFeedbackTargetKind.Scene
                        : isSnapshotFolder
                            ? BetaFeedbackTargetKind.Folder
                            : target.Kind == ViewerReviewTargetKind.Scene ? BetaFeedbackTargetKind.Scene : BetaFeedbackTargetKind.Folder,
                    readerName,
                    scores,
                    response.Comment)
                {
                    ArtifactId = responseSet.ArtifactId,
                    WorkspaceId = responseSet.BookId,
                    ImportedWorkspaceName = workspaceName,
                    SourceTargetReference = target.TargetId.ToString("D"),
                    ImportedLevelName = level.Name,
                    FeedbackLevelKey = level.Key,
                    ImportedStoryPath = target.StoryPath,
                    ImportedTitle = target.Title,
                    ImportedCoveredSceneCount = target.SceneIds.Length,
                    ReadingTimeSeconds = response.ReadingTimeSeconds,
                    StoryRouteId = response.Target.TimelineId,
                    ImportedStoryRouteName = routeNames.GetValueOrDefault(
                        response.Target.TimelineId,
                        string.Empty)
                });
            }

            var prompts = responseSpec.Questions.ToDictionary(
                question => question.QuestionId,
                question => question.Prompt);
            var questionAnswers = responseSet.QuestionAnswers.Select(answer => new BetaFeedbackQuestionAnswer(
                answer.QuestionId,
                prompts[answer.QuestionId],
                readerName,
                answer.Target?.TargetId ?? Guid.Empty,
                answer.Target?.TargetLevelKey ?? string.Empty,
                answer.Target?.TimelineId ?? Guid.Empty,
                answer.Text)).ToArray();
            var annotations = responseSet.Annotations.Select(annotation => new BetaFeedbackReaderAnnotation(
                annotation.AnnotationId,
                responseSet.ArtifactId,
                annotation.SceneId,
                readerName,
                annotation.Start,
                annotation.Length,
                annotation.Excerpt,
                annotation.Comment,
                TranslateReaction(annotation.Reaction))).ToArray();
            // A missing favorites list is treated as empty.
            var favorites = (responseSet.Favorites ?? []).Select(favorite =>
            {
                // Favorites resolve their level and target and choose their kind the same way as
                // responses do, but they add nothing to the orphan or unsupported counts.
                var favoriteLevel = levels[favorite.Target.TargetLevelKey];
                var target = favoriteLevel.Targets.Single(candidate => candidate.TargetId == favorite.Target.TargetId);
                var isScene = sceneIds.Contains(target.TargetId);
                var isFolder = folderIds.Contains(target.TargetId);
                return new BetaFeedbackReaderFavorite(
                    responseSet.ArtifactId,
                    responseSet.BookId,
                    readerName,
                    target.TargetId,
                    isScene
                        ? BetaFeedbackTargetKind.Scene
                        : isFolder
                            ? BetaFeedbackTargetKind.Folder
                            : target.Kind == ViewerReviewTargetKind.Scene
                                ? BetaFeedbackTargetKind.Scene
                                : BetaFeedbackTargetKind.Folder,
                    favoriteLevel.Name,
                    favoriteLevel.Key,
                    favorite.Target.TimelineId,
                    routeNames.GetValueOrDefault(favorite.Target.TimelineId, string.Empty),
                    target.StoryPath,
                    target.Title,
                    target.SceneIds.Length);
            }).ToArray();
            // The tallies come from the response loop. Only the distinct count of unknown metric
            // ids is passed on.
            var result = new BetaFeedbackImportResult(
                feedbackEntries,
                [],
                0,
                0,
                invalidScoreCount,
                unsupportedTargetCount,
                [.. orphanGroups.Values],
                unknownMetricIds.Count);
            return new ReviewedResponseSet(
                responseSet.ResponseSetId,
                readerName,
                result,
                annotations,
                questionAnswers,
                favorites);
        }

        /// <summary>
        /// Maps each viewer reaction to the feedback reaction of the same name, and throws on any
        /// other value instead of falling back to None.
        /// </summary>
        private static BetaFeedbackReaction TranslateReaction(ViewerReaderReaction reaction) =>
            reaction switch
            {
                ViewerReaderReaction.None => BetaFeedbackReaction.None,
                ViewerReaderReaction.LovedIt => BetaFeedbackReaction.LovedIt,
                ViewerReaderReaction.FeltOff => BetaFeedbackReaction.FeltOff,
                ViewerReaderReaction.Confused => BetaFeedbackReaction.Confused,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(reaction),
                    reaction,
                    "Reviewed package carries a reaction this build cannot read.")
            };
    }
}
