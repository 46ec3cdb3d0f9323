namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// Hover feedback for a row-label link pair: visually highlights the given
/// pair of side-by-side links (by ordinal within the row kind) as if the
/// pointer were over them, without the pointer being there. Over the
/// keyboard's Column-mode Tab ring, focusing (or revisiting) a pair sends
/// this with both indices; an out-of-range ordinal, or a message for a
/// different row kind, clears the feedback. Notification — no response.
/// </summary>
/// <param name="Row">Grid-local row index (attribute space).</param>
/// <param name="LinkOrdinal">0-based ordinal among the row kind's link pairs.</param>
public sealed record GridRowLabelLinkHoverMsg(
    int Row,
    int LinkOrdinal);
