/*
 * Which export format a settings view targets, plus the two shapes a viewer inclusion row can
 * take.
 */
namespace Elvoro.AvaloniaUI.Export.ViewModels;

public enum ExportSettingsTarget
{
    Markdown,
    Docx,
    Fountain,
    Scrivener,
    StoryPresentation
}

public enum ViewerInclusionRowShape
{
    Dependent,
    Independent
}
