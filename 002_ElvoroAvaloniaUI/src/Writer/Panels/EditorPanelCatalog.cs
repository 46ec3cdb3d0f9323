namespace Elvoro.AvaloniaUI.Writer.Panels;

/// <summary>
///     Which <see cref="EditorPanelKind" />s may be offered for each editor subject, so every place that offers a
///     panel agrees about what a subject gets.
/// </summary>
public static class EditorPanelCatalog
{
    /// <summary>
    /// Order matters: the first entry is the left side's default and the substitute when a chosen
    /// kind is withdrawn.
    /// </summary>
    private static readonly IReadOnlyList<EditorPanelKind> SceneKinds =
    [
        EditorPanelKind.Beats,
        EditorPanelKind.Plan,
        EditorPanelKind.Comments,
        EditorPanelKind.Scene,
        EditorPanelKind.Note,
        EditorPanelKind.Tag
    ];

    private static readonly IReadOnlyList<EditorPanelKind> BackgroundNoteKinds =
    [
        EditorPanelKind.Comments,
        EditorPanelKind.Images,
        EditorPanelKind.Scene,
        EditorPanelKind.Note,
        EditorPanelKind.Tag
    ];

    private static readonly IReadOnlyList<EditorPanelKind> TagKinds =
    [
        EditorPanelKind.Scene,
        EditorPanelKind.Note,
        EditorPanelKind.Tag
    ];

    /// <summary>
    /// A single entry here is what makes SplitDrivesPanel true for beta reviews.
    /// </summary>
    private static readonly IReadOnlyList<EditorPanelKind> BetaReviewKinds =
    [
        EditorPanelKind.Feedback
    ];

    /// <summary>
    ///     A scene's offer set when it has reader feedback: the same list, plus the one extra kind. Built once rather
    ///     than per call, as is every list here.
    /// </summary>
    private static readonly IReadOnlyList<EditorPanelKind> SceneKindsWithReaderFeedback =
        [.. SceneKinds, EditorPanelKind.ReaderFeedback];

    /// <summary>Every kind offered for <paramref name="subject" />, in the order they are listed.</summary>
    public static IReadOnlyList<EditorPanelKind> KindsFor(EditorSubjectKind subject) =>
        KindsFor(subject, EditorPanelAvailability.None);

    /// <summary>
    ///     As <see cref="KindsFor(EditorSubjectKind)" />, but told what this particular subject is known to have
    ///     attaching to it. A subject that declares nothing — <see cref="EditorPanelAvailability.None" />, the overload
    ///     above — is offered exactly what it always was.
    /// </summary>
    public static IReadOnlyList<EditorPanelKind> KindsFor(EditorSubjectKind subject, EditorPanelAvailability availability)
    {
        // Each call returns one of the shared static lists, so callers must not cast and mutate
        // them; an unknown subject gets an empty list.
        return subject switch
        {
            EditorSubjectKind.Scene => availability.HasReaderFeedback ? SceneKindsWithReaderFeedback : SceneKinds,
            EditorSubjectKind.BackgroundNote => BackgroundNoteKinds,
            EditorSubjectKind.Tag => TagKinds,
            EditorSubjectKind.BetaReview => BetaReviewKinds,
            _ => []
        };
    }

    /// <summary>
    ///     Whether <paramref name="subject" /> is a beta review offered exactly one kind, in which case that fixed
    ///     alternative drives the panel.
    /// </summary>
    public static bool SplitDrivesPanel(EditorSubjectKind subject) =>
        subject == EditorSubjectKind.BetaReview && KindsFor(subject).Count == 1;

    /// <summary>
    ///     Whether <paramref name="kind" /> is a reference panel, one that is pointed at a chosen subject and can be
    ///     repointed while it keeps its place.
    /// </summary>
    public static bool IsReference(EditorPanelKind kind) => kind is EditorPanelKind.Scene
        or EditorPanelKind.Note or EditorPanelKind.Tag;
}
