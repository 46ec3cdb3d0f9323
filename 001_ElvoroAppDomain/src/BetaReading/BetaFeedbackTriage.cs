
namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// One tester-feedback item's workspace triage: its disposition and comment — the portable
/// half of a <see cref="BetaFeedbackDispositionKey"/>→this mapping
/// (<see cref="BetaFeedbackManager.BuildPortableTriageMap"/>).
///
/// "No triage" is the additive <see cref="None"/> value (<see cref="IsEmpty"/>): the
/// absence of a mapping rather than a state.
/// </summary>
public readonly record struct BetaFeedbackTriage(BetaFeedbackDisposition Status, string Note)
{
  /// <summary>The additive "no triage" value — <see cref="IsEmpty"/>.</summary>
  public static readonly BetaFeedbackTriage None = new(BetaFeedbackDisposition.None, string.Empty);

  /// <summary>Gets the note, trimmed; a null note reads as the empty note.</summary>
  public string Note { get; } = Note?.Trim() ?? string.Empty;

  /// <summary>True when nothing is stored: no disposition and no note — the "no triage".</summary>
  public bool IsEmpty => Status == BetaFeedbackDisposition.None && Note.Length == 0;

  /// <summary>True when there is a (trimmed, non-empty) note.</summary>
  public bool HasNote => Note.Length > 0;

  /// <summary>This triage with the disposition replaced (the note kept as-is).</summary>
  public BetaFeedbackTriage With(BetaFeedbackDisposition status) => this with { Status = status };

  /// <summary>This triage with the note replaced (nulls read as empty, the note trimmed).</summary>
  public BetaFeedbackTriage WithNote(string? note) => new(Status, note!);
}
