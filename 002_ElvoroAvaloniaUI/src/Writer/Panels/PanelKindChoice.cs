using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.Writer.Panels;

/// <summary>
/// One entry of a panel cell's kind picker: an <see cref="EditorPanelKind"/> offered for the
/// subject (see <see cref="EditorPanelCatalog"/>), with the name and Phosphor glyph the picker and
/// the single-kind label show.
/// </summary>
public sealed record PanelKindChoice(EditorPanelKind Kind) : IPickerEntity
{
    private const string KindTypeName = "Panel";

    /// <summary>The choices offered for <paramref name="subject"/>, in catalog order.</summary>
    public static IReadOnlyList<PanelKindChoice> For(EditorSubjectKind subject, EditorPanelAvailability availability) =>
        EditorPanelCatalog.KindsFor(subject, availability).Select(kind => new PanelKindChoice(kind)).ToList();

    /// <summary>The display name of <paramref name="kind"/>, as a writer reads it in a prompt.</summary>
    public static string NameFor(EditorPanelKind kind) => kind switch
    {
        EditorPanelKind.Beats => "Beats",
        EditorPanelKind.Plan => "Plan",
        EditorPanelKind.Comments => "Comments",
        EditorPanelKind.Images => "Images",
        EditorPanelKind.Scene => "Scene",
        EditorPanelKind.Note => "Note",
        EditorPanelKind.Tag => "Tag",
        EditorPanelKind.Feedback => "Feedback",
        EditorPanelKind.ReaderFeedback => "Reader feedback",
        _ => kind.ToString()
    };

    private static string GlyphFor(EditorPanelKind kind) => kind switch
    {
        EditorPanelKind.Beats => "list-bullets",
        EditorPanelKind.Plan => "clipboard-text",
        EditorPanelKind.Comments => "chat-circle-text",
        EditorPanelKind.Images => "images",
        EditorPanelKind.Scene => "note",
        EditorPanelKind.Note => "notebook",
        EditorPanelKind.Tag => "tag",
        EditorPanelKind.Feedback => "chat-teardrop-text",
        EditorPanelKind.ReaderFeedback => "users",
        _ => "square"
    };

    public string Name => NameFor(Kind);

    public string TypeName => KindTypeName;

    public string Display => Name;

    public string? IconGlyph => GlyphFor(Kind);
}
