/*
 * Beta feedback data for a whole project, stored as one root object. It holds groups, flat
 * entries, import receipts (each carrying its own entries, annotations, answers, favourites and an
 * import report), recycled receipts, ordering id lists, review sessions, reader questions, sheet
 * selections and per-item dispositions. Entries and receipts carry a FeedbackGroupId next to the
 * Id on each group. A recycled import wraps a complete receipt together with an int index and the
 * time it was recycled. Three members keep raw JSON instead of typed children, and most other
 * collections and strings start empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvoro.AppDomain.BetaReading;

namespace Elvoro.Persistence.Dtos.Manifests;

/// <summary>
/// Project-scoped manual Beta workbench. Entries are grouped tester contributions.
/// </summary>
public sealed class BetaFeedbackDto
{
    public List<BetaFeedbackGroupDto> Groups { get; init; } = [];
    public List<BetaFeedbackEntryDto> Entries { get; init; } = [];
    public List<BetaFeedbackImportReceiptDto> Receipts { get; init; }
    public List<BetaFeedbackRecycledImportDto> RecycledReceipts { get; init; } = [];
    /// <summary>
    /// Order is stored as separate Guid lists, apart from the position of objects inside Receipts
    /// or Entries.
    /// </summary>
    public List<Guid> ReceiptOrder { get; init; } = [];
    public List<Guid> VersionOrder { get; init; } = [];
    public List<BetaReviewSessionDto> ReviewSessions { get; init; } = [];
    public List<BetaReaderQuestionDto> ReaderQuestions { get; init; } = [];
    public BetaReaderSheetSelectionsDto ReaderSheetSelections { get; init; } = new();
    public List<BetaFeedbackDispositionDto> Dispositions { get; init; } = [];
    /// <summary>
    /// Each of these three holds a raw JsonElement, so whatever JSON sits under the key is read and
    /// written back without a typed model here; each is null when the key is absent.
    /// </summary>
    public JsonElement? RosterRecipients { get; init; }
    public JsonElement? ReaderAliases { get; init; }
    public JsonElement? ArtifactEquivalences { get; init; }
}

public sealed class BetaFeedbackDispositionDto
{
    /// <summary>
    /// ItemKind together with the string ItemKey identifies the item a disposition applies to, and
    /// Note starts as an empty string.
    /// </summary>
    public BetaFeedbackItemKind ItemKind { get; init; }
    public string ItemKey { get; init; } = string.Empty;
    public BetaFeedbackDisposition Disposition { get; init; }
    public string Note { get; init; } = string.Empty;
}

public sealed class BetaReaderQuestionDto
{
    public Guid Id { get; init; }
    public BetaReaderQuestionScope Scope { get; init; }
    /// <summary>
    /// Scope is stored with both a target Guid and a level key string, which read as Guid.Empty and
    /// an empty string when not set.
    /// </summary>
    public Guid ScopeTargetId { get; init; }
    public string ScopeLevelKey { get; init; } = string.Empty;
    public string Prompt { get; init; } = string.Empty;
}

public sealed class BetaReaderSheetSelectionsDto
{
    public List<Guid> TimelineIds { get; init; } = [];
    public List<Guid> ExcludedMetricKeyIds { get; init; } = [];
    public List<Guid> RequiredMetricKeyIds { get; init; } = [];
    public List<string> FeedbackLevelKeys { get; init; } = [];
    /// <summary>
    /// Defaults to false, so favourites are off unless this is set.
    /// </summary>
    public bool CollectFavorites { get; init; }
}

public sealed class BetaFeedbackImportReceiptDto
{
    public Guid ReceiptId { get; init; }
    public Guid FeedbackGroupId { get; init; }
    public string DisplayFileName { get; init; } = string.Empty;
    public string? PackageName { get; init; }
    public DateTimeOffset ImportedAtUtc { get; init; }
    public BetaFeedbackImportReportDto Report { get; init; } = null!;
    /// <summary>
    /// Each receipt carries its own lists of entries, annotations, question answers and favourites,
    /// and each list starts empty.
    /// </summary>
    public List<BetaFeedbackEntryDto> Contributions { get; init; } = [];
    public List<BetaFeedbackReaderAnnotationDto> Annotations { get; init; } = [];
    public List<BetaFeedbackQuestionAnswerDto> QuestionAnswers { get; init; } = [];
    public List<BetaFeedbackReaderFavoriteDto> Favorites { get; init; } = [];
    /// <summary>
    /// Nullable, so null means no coverage figure was stored, which is different from a stored 0.
    /// </summary>
    public int? CheckpointCoveragePercent { get; init; }
}

public sealed class BetaFeedbackRecycledImportDto
{
    /// <summary>
    /// Defaults to a new receipt object rather than null.
    /// </summary>
    public BetaFeedbackImportReceiptDto Receipt { get; init; } = new();
    public int OriginalReceiptOrderIndex { get; init; }
    public DateTimeOffset RecycledAtUtc { get; init; }
}

public sealed class BetaFeedbackReaderAnnotationDto
{
    public Guid AnnotationId { get; init; }
    public Guid ArtifactId { get; init; }
    public Guid SceneId { get; init; }
    /// <summary>
    /// Start and Length are two plain ints with no bounds checked here, so any values, including
    /// zero or negative ones, are kept as given.
    /// </summary>
    public int Start { get; init; }
    public int Length { get; init; }
    public string Excerpt { get; init; } = string.Empty;
    public string Comment { get; init; } = string.Empty;
    public BetaFeedbackReaction Reaction { get; init; }
    /// <summary>
    /// Category is nullable, unlike Comment, so null marks a missing category while Comment is at
    /// least an empty string.
    /// </summary>
    public string? Category { get; init; }
    public string ReaderName { get; init; } = string.Empty;
}

public sealed class BetaFeedbackQuestionAnswerDto
{
    public Guid QuestionId { get; init; }
    public Guid TargetId { get; init; }
    public Guid StoryRouteId { get; init; }
    public string Prompt { get; init; } = string.Empty;
    public string ReaderName { get; init; } = string.Empty;
    public string FeedbackLevelKey { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
}

public sealed class BetaFeedbackReaderFavoriteDto
{
    public Guid ArtifactId { get; init; }
    public Guid WorkspaceId { get; init; }
    public Guid TargetId { get; init; }
    public BetaFeedbackTargetKind TargetKind { get; init; }
    public Guid StoryRouteId { get; init; }
    public string ReaderName { get; init; } = string.Empty;
    /// <summary>
    /// The Imported* fields and FeedbackLevelKey are plain strings stored next to the Guid fields,
    /// and each defaults to empty.
    /// </summary>
    public string ImportedLevelName { get; init; } = string.Empty;
    public string FeedbackLevelKey { get; init; } = string.Empty;
    public string ImportedStoryRouteName { get; init; } = string.Empty;
    public string ImportedStoryPath { get; init; } = string.Empty;
    public string ImportedTitle { get; init; } = string.Empty;
    public int ImportedCoveredSceneCount { get; init; }
}

public sealed class BetaFeedbackImportReportDto
{
    /// <summary>
    /// Five counters, each starting at zero, plus a list of orphan targets; nothing here ties one
    /// count to another.
    /// </summary>
    public int ImportedRowCount { get; init; }
    public int BlankRowCount { get; init; }
    public int UnnamedRowCount { get; init; }
    public int RejectedScoreCount { get; init; }
    public int IgnoredColumnCount { get; init; }
    public List<BetaFeedbackImportOrphanDto> OrphanTargets { get; init; } = [];
}

public sealed class BetaFeedbackImportOrphanDto
{
    public string TargetReference { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public int ResponseCount { get; init; }
    public string StoryPath { get; init; } = string.Empty;
}

public sealed class BetaFeedbackGroupDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
}

public sealed class BetaFeedbackEntryDto
{
    public Guid FeedbackGroupId { get; init; }
    public Guid WorkspaceId { get; init; }
    public string ImportedWorkspaceName { get; init; } = string.Empty;
    public Guid ArtifactId { get; init; }
    public Guid TargetId { get; init; }
    public BetaFeedbackTargetKind TargetKind { get; init; }
    public string? CommentCategory { get; init; }
    public string SourceTargetReference { get; init; } = string.Empty;
    public string ImportedLevelName { get; init; } = string.Empty;
    public string FeedbackLevelKey { get; init; } = string.Empty;
    public string ImportedStoryPath { get; init; } = string.Empty;
    public Guid StoryRouteId { get; init; }
    public string ImportedTitle { get; init; } = string.Empty;
    public string ImportedStoryRouteName { get; init; } = string.Empty;
    public int ImportedCoveredSceneCount { get; init; }
    /// <summary>
    /// Scores are a list of MetricKeyId and value pairs, so the same key can appear more than once;
    /// nothing here merges repeats.
    /// </summary>
    public List<MetricScoreDto> MetricScores { get; init; } = [];
    public string Comment { get; init; } = string.Empty;
    public string ReaderName { get; init; } = string.Empty;
    /// <summary>
    /// Whole seconds as an int, so a 90-minute read is stored as 5400.
    /// </summary>
    public int ReadingTimeSeconds { get; init; }
}

public sealed class MetricScoreDto
{
    public Guid MetricKeyId { get; init; }
    /// <summary>
    /// A double, so fractional scores such as 3.5 are kept without rounding.
    /// </summary>
    public double Value { get; init; }
}
