namespace Elvoro.AvaloniaUI.Writer.Panels;

/// <summary>
///     What we know about a subject that <see cref="EditorSubjectKind" /> cannot say: whether reader feedback
///     attaches to it. That is a property of the entity rather than of its kind, so
///     <see cref="EditorPanelKind.ReaderFeedback" /> is offered only when this says so.
/// </summary>
public readonly record struct EditorPanelAvailability(bool HasReaderFeedback)
{
    /// <summary>What a subject without any to declare has.</summary>
    public static readonly EditorPanelAvailability None = new(false);
}
