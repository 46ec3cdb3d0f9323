using Elvoro.AvaloniaUI.Writer.Panels;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

/// <summary>
/// Pure helpers deciding whether Reader-Feedback Markup is painted on a
/// given editor. The wash is gated on <c>IsMarkupShown</c> and on the
/// <see cref="EditorPanelSlots"/> carrying
/// <see cref="EditorPanelKind.ReaderFeedback"/> in either slot — the
/// panel is the single source of truth, not the
/// <see cref="Core.Writing.WriterTab.IsReaderFeedbackShown"/> bool on the
/// tab.
///
/// Tab-switch leakage is the motivating defect: previously
/// <c>IsReaderFeedbackShown</c> was a tab-level one-way latch (set in the
/// Right-slot constructor for the legacy <c>FeedbackWindow</c> behavior)
/// that survived tab swaps, so toggling the panel closed on one tab still
/// left the wash painted on any tab opened afterwards. With wiring on the
/// panel rather than the flag, swapping tabs cleanly drops the wash.
/// </summary>
public static class ReaderMarkVisibility
{
    /// <summary>
    /// Editor panel kind whose presence in either slot of
    /// <see cref="EditorPanelSlots"/> is the only condition for painting the
    /// wash.
    /// </summary>
    private const EditorPanelKind FeedbackKind = EditorPanelKind.ReaderFeedback;

    /// <summary>
    /// True when either slot of <paramref name="panels"/> currently carries
    /// <see cref="EditorPanelKind.ReaderFeedback"/>. Null-safe — a null
    /// <paramref name="panels"/> input returns false so test and
    /// not-yet-wired editor contexts paint without the wash by default,
    /// matching the overlay's safe default.
    /// </summary>
    public static bool IsFeedbackPanelOpen(EditorPanelSlots? panels)
    {
        // Test and not-yet-wired contexts pass null and get no wash; the check looks at Left and
        // Right only, so the panel in either slot is enough.
        if (panels is null) return false;
        return panels.Left.Kind  == EditorPanelKind.ReaderFeedback
            || panels.Right.Kind == EditorPanelKind.ReaderFeedback;
    }

    /// <summary>
    /// The single wash-visibility verdict: markup is shown
    /// <b>and</b> the Reader-Feedback panel is open. Either alone suppresses
    /// the wash — turning markup off hides spans regardless of panel state,
    /// and closing the panel hides spans regardless of markup state.
    /// </summary>
    public static bool ShouldPaint(EditorPanelSlots panels, bool isMarkupShown)
        => isMarkupShown && IsFeedbackPanelOpen(panels);
}
