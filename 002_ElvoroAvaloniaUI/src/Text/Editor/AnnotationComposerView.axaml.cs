using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Text.Editor;

/// The annotation floater's composer: the selection as the annotation's
/// verbatim subject, a comment box, Remove and Done.
public partial class AnnotationComposerView : UserControl
{
    public AnnotationComposerView()
        => InitializeComponent();

    /// Host injects the shared vocabulary chooser here.
    public object? Vocabulary
    {
        // Reads and writes go straight to the slot's Content, so whatever the host sets is what
        // the slot displays.
        get => PartVocabularySlot.Content;
        set => PartVocabularySlot.Content = value;
    }

    /// <summary>
    /// The named parts are exposed so the host can fill and wire them; the excerpt starts hidden in
    /// markup until the host shows it.
    /// </summary>
    public TextBlock ExcerptText => PartExcerpt;
    public TextBox CommentBox => PartCommentBox;
    public Button RemoveButton => PartRemoveButton;
    public Button DoneButton => PartDoneButton;
}
