/*
 * Turns a ProjectManager's beta-feedback state and its beta review sessions into one canonical
 * JSON record, and rebuilds that state from the record's bytes. Serialize maps each domain
 * collection into DTO lists. Set-like selections and dispositions are sorted so the same state
 * gives the same text. LoadCanonical first empties the feedback manager and the session store,
 * then refills them in a fixed order: sessions, groups, questions, selections, dispositions,
 * receipts. The private ToDto/FromDto overloads convert receipts, reports, entries and sessions in
 * each direction and are shared by both paths. A record with no Receipts list is instead rebuilt
 * from its flat Entries list, grouped into receipts whose ids come from LegacyReceiptId.
 */
using System.Text.Json;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Project;
using Elvoro.Persistence.Dtos.Manifests;
using Elvoro.Persistence.SaveFeatures;

namespace Elvoro.Persistence.ProjectSerializer;

// Converts the live BetaFeedbackManager and the project's review sessions to
// and from the BetaFeedbackDto record payload.
internal static class BetaFeedbackStore
{
    /// <summary>
    /// Builds a single BetaFeedbackDto from project.BetaFeedback and project.BetaReviewSessions and
    /// returns its JSON text. Entries is written as an empty list because entries are stored inside
    /// each receipt's Contributions. LoadCanonical reads Entries only when Receipts is null, so a
    /// record written here always takes the receipt path on load.
    /// </summary>
    public static string Serialize(ProjectManager project)
    {
        // Groups, receipts, recycled receipts, questions and sessions keep the order their
        // collections enumerate in. Selection ids and level keys are sorted, and dispositions are
        // ordered by Kind and then by ItemKey with ordinal comparison, so the JSON does not depend
        // on set or dictionary enumeration order. For example, keys (B,"b"), (A,"z"), (A,"a") are
        // written as A/a, A/z, B/b. ReceiptOrder and VersionOrder are copied with ToList, so later
        // changes to the manager do not alter this record.
        var record = new BetaFeedbackDto
        {
            Groups = project.BetaFeedback.Groups.Select(group => new BetaFeedbackGroupDto
            {
                Id = group.Id,
                Name = group.Name
            }).ToList(),
            Entries = new List<BetaFeedbackEntryDto>(),
            Receipts = project.BetaFeedback.Receipts
                .Select(ToDto)
                .ToList(),
            RecycledReceipts = project.BetaFeedback.RecycledReceipts
                .Select(recycledImport => new BetaFeedbackRecycledImportDto
                {
                    Receipt = ToDto(recycledImport.Receipt),
                    OriginalReceiptOrderIndex = recycledImport.OriginalReceiptOrderIndex,
                    RecycledAtUtc = recycledImport.RecycledAtUtc
                })
                .ToList(),
            ReceiptOrder = project.BetaFeedback.ReceiptOrder.ToList(),
            VersionOrder = project.BetaFeedback.VersionOrder.ToList(),
            ReviewSessions = project.BetaReviewSessions.Sessions
                .Select(ToDto)
                .ToList(),
            ReaderQuestions = project.BetaFeedback.ReaderQuestions.Select(question => new BetaReaderQuestionDto
            {
                Id = question.Id,
                Prompt = question.Prompt,
                Scope = question.Scope,
                ScopeLevelKey = question.ScopeLevelKey,
                ScopeTargetId = question.ScopeTargetId
            }).ToList(),
            ReaderSheetSelections = new BetaReaderSheetSelectionsDto
            {
                TimelineIds = project.BetaFeedback.ReaderSheetSelections.TimelineIds.OrderBy(id => id).ToList(),
                ExcludedMetricKeyIds = project.BetaFeedback.ReaderSheetSelections.ExcludedMetricKeyIds
                    .OrderBy(id => id)
                    .ToList(),
                RequiredMetricKeyIds = project.BetaFeedback.ReaderSheetSelections.RequiredMetricKeyIds
                    .OrderBy(id => id)
                    .ToList(),
                FeedbackLevelKeys = project.BetaFeedback.ReaderSheetSelections.FeedbackLevelKeys
                    .OrderBy(key => key, StringComparer.Ordinal)
                    .ToList(),
                CollectFavorites = project.BetaFeedback.ReaderSheetSelections.CollectFavorites
            },
            Dispositions = project.BetaFeedback.Dispositions
                .OrderBy(pair => pair.Key.Kind)
                .ThenBy(pair => pair.Key.ItemKey, StringComparer.Ordinal)
                .Select(pair => new BetaFeedbackDispositionDto
                {
                    ItemKind = pair.Key.Kind,
                    ItemKey = pair.Key.ItemKey,
                    Disposition = pair.Value.Status,
                    Note = pair.Value.Note
                })
                .ToList()
        };
        // LoadCanonical reads with the same CanonicalJson.Options, so property names and value
        // formats written here must stay readable there.
        return JsonSerializer.Serialize(record, CanonicalJson.Options);
    }

    /// <summary>
    /// Replaces, rather than merges, all beta-feedback state of the project with the record's
    /// content. A JSON literal null raises PersistenceException, and malformed JSON surfaces as the
    /// deserializer's JsonException. The clears run before any refill, so an exception thrown by a
    /// later step leaves the manager holding only the parts loaded so far.
    /// </summary>
    internal static void LoadCanonical(ProjectManager project, ReadOnlySpan<byte> payload)
    {
        // Rejects a null project before the payload is parsed at all.
        ArgumentNullException.ThrowIfNull(project);
        // The second PersistenceException argument names the operation in progress, here loading
        // SQLite records.
        BetaFeedbackDto record = JsonSerializer.Deserialize<BetaFeedbackDto>(payload, CanonicalJson.Options)
            ?? throw new PersistenceException("Beta-feedback record is JSON null.", "load SQLite records");
        BetaFeedbackManager manager = project.BetaFeedback;
        // All five manager collections and the session store are emptied first, so loading into a
        // project that already holds feedback cannot leave stale receipts, groups, questions,
        // dispositions or sessions behind.
        manager.Clear();
        manager.ClearRecycledReceipts();
        manager.ClearGroups();
        manager.ClearReaderQuestions();
        manager.ClearDispositions();
        project.BetaReviewSessions.Clear();
        foreach (var sessionDto in record.ReviewSessions)
        {
            // Each session is converted by the session FromDto overload and handed to the session
            // store's Save.
            project.BetaReviewSessions.Save(FromDto(sessionDto));
        }

        // The ?? [] fallbacks here and below let a record that omits a list load as if that list
        // were empty.
        foreach (var groupDto in record.Groups ?? [])
        {
            manager.AddGroup(new BetaFeedbackGroup(groupDto.Id, groupDto.Name));
        }
        foreach (var questionDto in record.ReaderQuestions ?? [])
        {
            manager.SetReaderQuestion(new BetaReaderQuestion(
                questionDto.Id,
                questionDto.Prompt,
                questionDto.Scope,
                questionDto.ScopeLevelKey,
                questionDto.ScopeTargetId));
        }
        // A missing selections object becomes a default DTO, and each null list inside it becomes
        // empty. SetReaderSheetSelections therefore always receives four non-null collections,
        // while CollectFavorites takes the DTO's default when the object is absent.
        var selections = record.ReaderSheetSelections ?? new BetaReaderSheetSelectionsDto();
        manager.SetReaderSheetSelections(new BetaReaderSheetSelections(
            selections.TimelineIds ?? [],
            selections.ExcludedMetricKeyIds ?? [],
            selections.RequiredMetricKeyIds ?? [],
            selections.FeedbackLevelKeys ?? [],
            selections.CollectFavorites));
        foreach (var dispositionDto in record.Dispositions ?? [])
        {
            // The composite key is rebuilt from its stored kind and item key through
            // FromPersisted, and a null note is stored as an empty string.
            manager.AddTriage(
                BetaFeedbackDispositionKey.FromPersisted(dispositionDto.ItemKind, dispositionDto.ItemKey),
                new BetaFeedbackTriage(dispositionDto.Disposition, dispositionDto.Note ?? string.Empty));
        }

        // The branch depends only on whether Receipts is null. For example, "Receipts": [] takes
        // this path and ignores any Entries, while a missing or null Receipts falls through to the
        // Entries path below.
        if (record.Receipts is not null)
        {
            foreach (var receiptDto in record.Receipts)
            {
                // Receipts are all added before any order is restored, so RestoreReceiptOrder can
                // work over the full set.
                manager.AddReceipt(FromDto(receiptDto));
            }
            foreach (var recycledImport in record.RecycledReceipts ?? [])
            {
                // The null-forgiving Receipt! means each recycled import in the record is expected
                // to carry its receipt.
                manager.AddRecycledReceipt(new BetaFeedbackRecycledImport(
                    FromDto(recycledImport.Receipt!),
                    recycledImport.OriginalReceiptOrderIndex,
                    recycledImport.RecycledAtUtc));
            }
            // The stored orders are applied only when non-empty. A missing or empty list leaves
            // whatever order the AddReceipt calls produced.
            if (record.ReceiptOrder is { Count: > 0 })
            {
                manager.RestoreReceiptOrder(record.ReceiptOrder!);
            }
            if (record.VersionOrder is { Count: > 0 })
            {
                manager.RestoreVersionOrder(record.VersionOrder!);
            }
            // Returning here keeps the Entries grouping below from adding receipts a second time.
            return;
        }

        // Groups the flat entries by FeedbackGroupId and turns each group into one receipt. Each
        // receipt gets a derived id, a fixed display name, the Unix epoch as import time and no
        // report. For example, entries tagged G1, G1, G2, G1, G2 yield two receipts: G1 with three
        // entries and G2 with two. LINQ's GroupBy keeps the order in which each key first appears.
        foreach (var legacyGroup in (record.Entries ?? []).GroupBy(entry => entry.FeedbackGroupId))
        {
            manager.AddReceipt(new BetaFeedbackImportReceipt(
                LegacyReceiptId(legacyGroup.Key),
                legacyGroup.Key,
                "Earlier imported feedback",
                DateTimeOffset.UnixEpoch,
                legacyGroup.Select(entry => FromDto(entry, legacyGroup.Key)).ToArray(),
                report: null));
        }
        // Recycled receipts are restored on this path too, but ReceiptOrder and VersionOrder are
        // not read here.
        foreach (var recycledImport in record.RecycledReceipts ?? [])
        {
            manager.AddRecycledReceipt(new BetaFeedbackRecycledImport(
                FromDto(recycledImport.Receipt!),
                recycledImport.OriginalReceiptOrderIndex,
                recycledImport.RecycledAtUtc));
        }
    }

    /// <summary>
    /// Copies a receipt field by field into its DTO. Contributions use the entry overload, and
    /// Report goes through the nullable report overload, so a receipt without a report stores null.
    /// </summary>
    private static BetaFeedbackImportReceiptDto ToDto(BetaFeedbackImportReceipt receipt) => new()
    {
        ReceiptId = receipt.ReceiptId,
        FeedbackGroupId = receipt.FeedbackGroupId,
        DisplayFileName = receipt.DisplayFileName,
        PackageName = receipt.PackageName,
        ImportedAtUtc = receipt.ImportedAtUtc,
        Contributions = receipt.Contributions.Select(ToDto).ToList(),
        Report = ToDto(receipt.Report),
        Annotations = receipt.Annotations.Select(annotation => new BetaFeedbackReaderAnnotationDto
        {
            AnnotationId = annotation.AnnotationId,
            ArtifactId = annotation.ArtifactId,
            SceneId = annotation.SceneId,
            ReaderName = annotation.ReaderName,
            Start = annotation.Start,
            Length = annotation.Length,
            Excerpt = annotation.Excerpt,
            Comment = annotation.Comment,
            Reaction = annotation.Reaction
        }).ToList(),
        QuestionAnswers = receipt.QuestionAnswers.Select(answer => new BetaFeedbackQuestionAnswerDto
        {
            QuestionId = answer.QuestionId,
            Prompt = answer.Prompt,
            ReaderName = answer.ReaderName,
            TargetId = answer.TargetId,
            FeedbackLevelKey = answer.FeedbackLevelKey,
            StoryRouteId = answer.StoryRouteId,
            Text = answer.Text
        }).ToList(),
        Favorites = receipt.Favorites.Select(favorite => new BetaFeedbackReaderFavoriteDto
        {
            ArtifactId = favorite.ArtifactId,
            WorkspaceId = favorite.WorkspaceId,
            ReaderName = favorite.ReaderName,
            TargetId = favorite.TargetId,
            TargetKind = favorite.TargetKind,
            ImportedLevelName = favorite.ImportedLevelName,
            FeedbackLevelKey = favorite.FeedbackLevelKey,
            StoryRouteId = favorite.StoryRouteId,
            ImportedStoryRouteName = favorite.ImportedStoryRouteName,
            ImportedStoryPath = favorite.ImportedStoryPath,
            ImportedTitle = favorite.ImportedTitle,
            ImportedCoveredSceneCount = favorite.ImportedCoveredSceneCount
        }).ToList()
    };

    /// <summary>
    /// Positional arguments follow the receipt constructor's order, which places PackageName after
    /// QuestionAnswers, unlike the DTO property order. Take care to match that order when adding
    /// fields. Each contribution receives the receipt's FeedbackGroupId, overriding the group id
    /// stored in the entry itself. Annotations, answers and favorites fall back to empty when null,
    /// but Contributions does not.
    /// </summary>
    private static BetaFeedbackImportReceipt FromDto(BetaFeedbackImportReceiptDto receipt) => new(
        receipt.ReceiptId,
        receipt.FeedbackGroupId,
        receipt.DisplayFileName,
        receipt.ImportedAtUtc,
        receipt.Contributions.Select(entry => FromDto(entry, receipt.FeedbackGroupId)).ToArray(),
        FromDto(receipt.Report),
        (receipt.Annotations ?? []).Select(annotation => new BetaFeedbackReaderAnnotation(
            annotation.AnnotationId,
            annotation.ArtifactId,
            annotation.SceneId,
            annotation.ReaderName,
            annotation.Start,
            annotation.Length,
            annotation.Excerpt,
            annotation.Comment,
            annotation.Reaction)).ToArray(),
        (receipt.QuestionAnswers ?? []).Select(answer => new BetaFeedbackQuestionAnswer(
            answer.QuestionId,
            answer.Prompt,
            answer.ReaderName,
            answer.TargetId,
            answer.FeedbackLevelKey,
            answer.StoryRouteId,
            answer.Text)).ToArray(),
        receipt.PackageName,
        (receipt.Favorites ?? []).Select(favorite => new BetaFeedbackReaderFavorite(
            favorite.ArtifactId,
            favorite.WorkspaceId,
            favorite.ReaderName,
            favorite.TargetId,
            favorite.TargetKind,
            favorite.ImportedLevelName,
            favorite.FeedbackLevelKey,
            favorite.StoryRouteId,
            favorite.ImportedStoryRouteName,
            favorite.ImportedStoryPath,
            favorite.ImportedTitle,
            favorite.ImportedCoveredSceneCount)).ToArray());

    /// <summary>
    /// A null report maps to null, so the DTO's Report stays absent rather than becoming an empty
    /// report.
    /// </summary>
    private static BetaFeedbackImportReportDto? ToDto(BetaFeedbackImportReport? report)
    {
        if (report is null)
        {
            return null;
        }
        return new BetaFeedbackImportReportDto
        {
            ImportedRowCount = report.ImportedRowCount,
            BlankRowCount = report.BlankRowCount,
            UnnamedRowCount = report.UnnamedRowCount,
            RejectedScoreCount = report.RejectedScoreCount,
            IgnoredColumnCount = report.IgnoredColumnCount,
            OrphanTargets = report.OrphanTargets.Select(orphan => new BetaFeedbackImportOrphanDto
            {
                TargetReference = orphan.TargetReference,
                Title = orphan.Title,
                StoryPath = orphan.StoryPath,
                ResponseCount = orphan.ResponseCount
            }).ToList()
        };
    }

    /// <summary>
    /// Mirrors the report ToDto: null stays null, and a null OrphanTargets list loads as an empty
    /// list.
    /// </summary>
    private static BetaFeedbackImportReport? FromDto(BetaFeedbackImportReportDto? report)
    {
        if (report is null)
        {
            return null;
        }
        return new BetaFeedbackImportReport(
            report.ImportedRowCount,
            report.BlankRowCount,
            report.UnnamedRowCount,
            report.RejectedScoreCount,
            report.IgnoredColumnCount,
            (report.OrphanTargets ?? []).Select(orphan => new BetaFeedbackImportOrphan(
                orphan.TargetReference,
                orphan.Title,
                orphan.StoryPath,
                orphan.ResponseCount)).ToList());
    }

    /// <summary>
    /// Copies every entry field, including FeedbackGroupId, and turns MetricScores into a list of
    /// id/value pairs.
    /// </summary>
    private static BetaFeedbackEntryDto ToDto(BetaFeedbackEntry entry) => new()
    {
        FeedbackGroupId = entry.FeedbackGroupId,
        WorkspaceId = entry.WorkspaceId,
        ArtifactId = entry.ArtifactId,
        ImportedWorkspaceName = entry.ImportedWorkspaceName,
        TargetId = entry.TargetId,
        SourceTargetReference = entry.SourceTargetReference,
        ImportedLevelName = entry.ImportedLevelName,
        FeedbackLevelKey = entry.FeedbackLevelKey,
        ImportedStoryPath = entry.ImportedStoryPath,
        ImportedTitle = entry.ImportedTitle,
        ImportedCoveredSceneCount = entry.ImportedCoveredSceneCount,
        ReadingTimeSeconds = entry.ReadingTimeSeconds,
        StoryRouteId = entry.StoryRouteId,
        ImportedStoryRouteName = entry.ImportedStoryRouteName,
        TargetKind = entry.TargetKind,
        ReaderName = entry.ReaderName,
        MetricScores = entry.MetricScores.Select(score => new MetricScoreDto
        {
            MetricKeyId = score.MetricKeyId,
            Value = score.Value
        }).ToList(),
        Comment = entry.Comment
    };

    /// <summary>
    /// A non-null feedbackGroupId overrides the group id in the DTO. For example, a DTO holding
    /// group A becomes B when called with B, and stays A when called without an argument. Target,
    /// kind, reader, scores and comment go through the constructor, and the remaining fields are
    /// set by the object initializer.
    /// </summary>
    private static BetaFeedbackEntry FromDto(
        BetaFeedbackEntryDto dto,
        Guid? feedbackGroupId = null)
    {
        // Scores are built into a concrete list before construction, so the entry does not hold a
        // lazy query over the DTO.
        var scores = dto.MetricScores.Select(scoreDto => new MetricScore(scoreDto.MetricKeyId, scoreDto.Value)).ToList();
        var entry = new BetaFeedbackEntry(
            dto.TargetId,
            dto.TargetKind,
            dto.ReaderName,
            scores,
            dto.Comment)
        {
            FeedbackGroupId = feedbackGroupId ?? dto.FeedbackGroupId,
            WorkspaceId = dto.WorkspaceId,
            ArtifactId = dto.ArtifactId,
            ImportedWorkspaceName = dto.ImportedWorkspaceName,
            SourceTargetReference = dto.SourceTargetReference,
            ImportedLevelName = dto.ImportedLevelName,
            FeedbackLevelKey = dto.FeedbackLevelKey,
            ImportedStoryPath = dto.ImportedStoryPath,
            ImportedTitle = dto.ImportedTitle,
            ImportedCoveredSceneCount = dto.ImportedCoveredSceneCount,
            ReadingTimeSeconds = dto.ReadingTimeSeconds,
            StoryRouteId = dto.StoryRouteId,
            ImportedStoryRouteName = dto.ImportedStoryRouteName
        };
        return entry;
    }

    /// <summary>
    /// Maps a review session's responses, answers, annotations and progress into DTO lists, each
    /// with nested metric scores where present. DisplayPreferences is always written as an object.
    /// </summary>
    private static BetaReviewSessionDto ToDto(BetaReviewSession session) => new()
    {
        ArtifactId = session.ArtifactId,
        BookId = session.BookId,
        ReaderName = session.ReaderName,
        ActiveTimelineId = session.ActiveTimelineId,
        ActiveTargetLevelKey = session.ActiveTargetLevelKey,
        Responses = session.Responses.Select(response => new BetaReviewSessionResponseDto
        {
            TimelineId = response.TimelineId,
            TargetLevelKey = response.TargetLevelKey,
            TargetId = response.TargetId,
            Comment = response.Comment,
            MetricScores = response.MetricScores.Select(score => new MetricScoreDto
            {
                MetricKeyId = score.MetricKeyId,
                Value = score.Value
            }).ToList(),
            ReadingTimeSeconds = response.ReadingTimeSeconds
        }).ToList(),
        QuestionAnswers = session.QuestionAnswers.Select(answer => new BetaReviewSessionQuestionAnswerDto
        {
            QuestionId = answer.QuestionId,
            TimelineId = answer.TimelineId,
            TargetLevelKey = answer.TargetLevelKey,
            TargetId = answer.TargetId,
            Text = answer.Text
        }).ToList(),
        Annotations = session.Annotations.Select(annotation => new BetaReviewSessionAnnotationDto
        {
            AnnotationId = annotation.AnnotationId,
            SceneId = annotation.SceneId,
            Start = annotation.Start,
            Length = annotation.Length,
            Excerpt = annotation.Excerpt,
            Comment = annotation.Comment,
            Reaction = annotation.Reaction
        }).ToList(),
        Progress = session.Progress.Select(progress => new BetaReviewSessionProgressDto
        {
            TimelineId = progress.TimelineId,
            TargetLevelKey = progress.TargetLevelKey,
            SceneId = progress.SceneId
        }).ToList(),
        DisplayPreferences = new BetaReviewDisplayPreferencesDto
        {
            FontFamily = session.DisplayPreferences.FontFamily,
            FontSize = session.DisplayPreferences.FontSize,
            LineHeight = session.DisplayPreferences.LineHeight,
            PageWidth = session.DisplayPreferences.PageWidth,
            ThemeKey = session.DisplayPreferences.ThemeKey,
            AmbientEffectKey = session.DisplayPreferences.AmbientEffectKey,
            FocusMode = session.DisplayPreferences.FocusMode
        }
    };

    /// <summary>
    /// Rebuilds a session from its DTO in constructor order. The constructor receives arrays of
    /// responses, answers, annotations and progress, followed by a new display-preferences value.
    /// </summary>
    private static BetaReviewSession FromDto(BetaReviewSessionDto dto) => new(
        dto.ArtifactId,
        dto.BookId,
        dto.ReaderName,
        dto.ActiveTimelineId,
        dto.ActiveTargetLevelKey,
        dto.Responses.Select(response => new BetaReviewSessionResponse(
            response.TimelineId,
            response.TargetLevelKey,
            response.TargetId,
            response.Comment,
            response.MetricScores.Select(score => new MetricScore(score.MetricKeyId, score.Value)).ToArray(),
            response.ReadingTimeSeconds)).ToArray(),
        dto.QuestionAnswers.Select(answer => new BetaReviewSessionQuestionAnswer(
            answer.QuestionId,
            answer.TimelineId,
            answer.TargetLevelKey,
            answer.TargetId,
            answer.Text)).ToArray(),
        dto.Annotations.Select(annotation => new BetaReviewSessionAnnotation(
            annotation.AnnotationId,
            annotation.SceneId,
            annotation.Start,
            annotation.Length,
            annotation.Excerpt,
            annotation.Comment,
            annotation.Reaction)).ToArray(),
        dto.Progress.Select(progress => new BetaReviewSessionProgress(
            progress.TimelineId,
            progress.TargetLevelKey,
            progress.SceneId)).ToArray(),
        new BetaReviewDisplayPreferences(
            dto.DisplayPreferences.FontFamily,
            dto.DisplayPreferences.FontSize,
            dto.DisplayPreferences.LineHeight,
            dto.DisplayPreferences.PageWidth,
            dto.DisplayPreferences.ThemeKey,
            dto.DisplayPreferences.AmbientEffectKey,
            dto.DisplayPreferences.FocusMode));

    /// <summary>
    /// Derives a stable receipt id from a feedback group id, so loading the same Entries-based
    /// record again gives its receipts the same ids each time. The group id is formatted with "D"
    /// (hyphenated) after a fixed prefix, encoded as UTF-8 and hashed with SHA-256.
    /// </summary>
    private static Guid LegacyReceiptId(Guid feedbackGroupId)
    {
        byte[] hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"elvoro-beta-feedback-legacy:{feedbackGroupId:D}"));
        // SHA-256 yields 32 bytes, and the Guid span constructor needs exactly 16, so only the
        // first 16 are used.
        return new Guid(hash.AsSpan(0, 16));
    }
}
