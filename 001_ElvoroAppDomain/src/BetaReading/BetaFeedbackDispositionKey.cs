using System;


namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// The sidecar's identity for a tester-feedback item: which collection it belongs to
/// plus the item's stable key. This struct is the one identity vocabulary the store
/// speaks, with <see cref="ForComment"/>, <see cref="ForAnnotation"/>, and
/// <see cref="ForQuestionAnswer"/> building the three kinds from their natural sources.
/// </summary>
public readonly record struct BetaFeedbackDispositionKey
{
  /// <summary>
  /// The constructor is private, so every key is built through one of the factories below. Only
  /// FromPersisted skips their normalisation, and it stores its text exactly as given.
  /// </summary>
  private BetaFeedbackDispositionKey(BetaFeedbackItemKind kind, string itemKey)
  {
    Kind = kind;
    ItemKey = itemKey;
  }

  /// <summary>Gets the collection the item belongs to.</summary>
  public BetaFeedbackItemKind Kind { get; }

  /// <summary>Gets the item's stable key within its collection.</summary>
  public string ItemKey { get; }

  /// <summary>
  /// The key for a comment item: exactly the invariant identity the database and the
  /// UI's triage map already use (<see cref="BetaFeedbackManager.CommentIdentity"/>),
  /// uppercased (GUID text compares case-insensitively everywhere else in the app).
  /// </summary>
  public static BetaFeedbackDispositionKey ForComment(BetaFeedbackEntry entry) =>
    new(BetaFeedbackItemKind.Comment, BetaFeedbackManager.CommentIdentity(entry).ToUpperInvariant());

  /// <summary>The key for an annotation item: its stable annotation id.</summary>
  public static BetaFeedbackDispositionKey ForAnnotation(Guid annotationId) =>
    new(BetaFeedbackItemKind.Annotation, annotationId.ToString("D"));

  /// <summary>
  /// The key for a free-text question answer: the manifest record's full identity,
  /// <c>QuestionId</c> |<c>TargetId</c> |<c>FeedbackLevelKey</c> |<c>StoryRouteId</c> |
  /// <c>ReaderName</c>, joined and uppercased.
  /// </summary>
  public static BetaFeedbackDispositionKey ForQuestionAnswer(BetaFeedbackQuestionAnswer answer) =>
    new(
      BetaFeedbackItemKind.QuestionAnswer,
      ($"{answer.QuestionId:D}|{answer.TargetId:D}|{answer.FeedbackLevelKey.Trim()}|" +
      $"{answer.StoryRouteId:D}|{answer.ReaderName.Trim()}").ToUpperInvariant());

  /// <summary>Reconstitutes a key from its persisted parts — the sidecar's canonical text.</summary>
  public static BetaFeedbackDispositionKey FromPersisted(BetaFeedbackItemKind kind, string itemKey) =>
    new(kind, itemKey);
}

/// <summary>Presentation rules over <see cref="BetaFeedbackDisposition"/>.</summary>
public static class BetaFeedbackDispositionExtensions
{
  /// <summary>
  /// Whether the disposition counts as unresolved for the overview's and strip-marker's
  /// sake — neither done nor declined (<see cref="BetaFeedbackDisposition.None"/>, the
  /// additive never-triaged default, is unresolved by definition).
  /// </summary>
  public static bool IsUnresolved(this BetaFeedbackDisposition disposition) =>
    disposition is not BetaFeedbackDisposition.Done and not BetaFeedbackDisposition.Declined;
}
