namespace Elvoro.VisualCore.Analytics;

/// <summary>What kind of object a thread entry refers to.</summary>
public enum AnalyticsSourceKind
{
    /// <summary>
    /// Plan kinds refer to beats and shifts, and the annotation kinds refer to draft or note text.
    /// </summary>
    PlanBeat,
    PlanShift,
    DraftAnnotation,
    NoteAnnotation,
}
