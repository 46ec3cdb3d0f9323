using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Settings;
using Elvoro.VisualCore.Text;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.SceneReading;

public partial interface ISceneReadPresentation
{
    string Title { get; }
    /// <summary>
    /// False hides the POV, on-screen and status overview block.
    /// </summary>
    bool HasOverviewMetadata { get; }
    string PovName { get; }
    TagId PovTagId { get; }
    string PovColorHex { get; }
    ImageAsset? PovIconImage { get; }
    string PovIconGlyph { get; }
    PhosphorWeight PovIconWeight { get; }
    string OnScreenText { get; }
    bool OnScreen { get; }
    string StatusText { get; }
    string SummaryText { get; }
    string NotesText { get; }
    /// <summary>
    /// Has flags gate each section so empty lists show nothing.
    /// </summary>
    bool HasMetrics { get; }
    IEnumerable<ISceneMetricReadPresentation> Metrics { get; }
    /// <summary>Whether the scene has any assigned markers to present.</summary>
    bool HasAssignedMarkers { get; }
    IEnumerable<ISceneMarkerReadPresentation> Markers { get; }
    bool HasAttachedNotes { get; }
    IEnumerable<ISceneAttachedNoteReadPresentation> AttachedNotes { get; }
    /// <summary>Resolves a hovered inline-annotation anchor's entity to a display
    /// preview, keyed by its inline-annotation kind's own id and entity id: a
    /// comment's card or a write flag's note. Resolution needs the full project
    /// state the presentation is built from, which a read presentation alone
    /// can't supply.</summary>
    Func<Guid?, Guid?, AnnotationHoverItem?>? ResolveAnnotationPreview { get; }
    /// <summary>
    /// Beats in outline order.
    /// </summary>
    IEnumerable<ISceneBeatReadPresentation> Beats { get; }
}
