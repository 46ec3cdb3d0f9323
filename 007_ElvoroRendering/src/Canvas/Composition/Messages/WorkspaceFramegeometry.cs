using System.Collections.Generic;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// The workspace background geometry for one frame.
/// </summary>
/// <param name="Bands">Timestamp bands to paint behind the canvas.</param>
/// <param name="Connectors">Prebuilt connector geometry.</param>
/// <param name="FocusBodies">Prebuilt focus body geometry.</param>
/// <param name="ConnectorReveal">Optional reveal applied to connectors.</param>
/// <param name="BackgroundSection">Optional workspace section band for the background.</param>
public sealed record WorkspaceFrameGeometry(
    IReadOnlyList<TimestampBand> Bands,
    IReadOnlyList<ConnectorSpec> Connectors,
    IReadOnlyList<FocusBodySpec> FocusBodies,
    ConnectorRevealSpec? ConnectorReveal = null,
    WorkspaceSectionBand? BackgroundSection = null
);
