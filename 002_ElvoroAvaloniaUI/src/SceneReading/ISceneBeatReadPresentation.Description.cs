/*
 * A beat's title and description for reading: plain description text alongside its format runs and
 * annotation hover spans, plus its tags grouped by type.
 */
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.SceneReading;

public partial interface ISceneBeatReadPresentation
{
    string Title { get; }
    bool TitleIsBlank { get; }
    string DescriptionText { get; }
    IReadOnlyList<FormatRun> DescriptionRuns { get; }
    IReadOnlyList<AnnotationHoverSpan> DescriptionAnnotations { get; }
    IEnumerable<ISceneTagGroupReadPresentation> TagGroups { get; }
}
