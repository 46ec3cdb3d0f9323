namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// One named timeline of the review package the reviewer can read along: its scenes in reading order.
/// </summary>
public sealed record BetaReviewTimelineChoice(Guid TimelineId, string Title, IReadOnlyList<Guid> SceneIds);
