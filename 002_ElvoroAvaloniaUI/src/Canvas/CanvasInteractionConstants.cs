namespace Elvoro.AvaloniaUI.Canvas;

/// <summary>
/// Named tuning constants for the drawn-workspace and map-canvas pointer
/// gestures. Every interaction threshold lives here so NodeGraph and
/// MapCanvas share one tuning surface instead of drifting apart.
/// </summary>
public static class CanvasInteractionConstants
{
    /// <summary>
    /// Pointer movement (screen pixels) a press must travel before it begins a
    /// drag; movement inside this radius stays a click.
    /// </summary>
    public const double DragStartThresholdPixels = 4;

    /// <summary>
    /// Screen-pixel tolerance shared by connection stroke and port hit testing.
    /// </summary>
    public const double ConnectionHitToleranceScreenPixels = 3;

    /// <summary>
    /// Extra screen-pixel slop around a connection's reason card so a click that
    /// merely grazes the card still opens its picker instead of selecting the
    /// connection.
    /// </summary>
    public const double ConnectionReasonCardHitSlopScreenPixels = 9;

    /// <summary>
    /// Extra screen-pixel slop around scene ports so endpoint rings read as
    /// click targets while the card body stays draggable between them.
    /// </summary>
    public const double ConnectionPortHitSlopScreenPixels = 9;

    /// <summary>
    /// Screen-pixel tolerance ring around a blank item border used only for
    /// initial press/drag acquisition: a press anywhere within the item's
    /// bounds expanded by this many screen pixels counts on its nearest edge,
    /// so a slightly off-edge press on a blank frame or label still grabs it
    /// (Scrivener-style padded acquisition). Matches image/connection tolerance.
    /// </summary>
    public const double ItemHitToleranceScreenPixels = 3;

    /// <summary>
    /// Screen-pixel radius within which a left-edge containment-column click
    /// selects the whole region rather than a single gutter node. This only
    /// names the affordance; every node already starts a region selection.
    /// </summary>
    public const double WorkspaceRegionColumnSelectionToleranceScreenPixels = 12;

    /// <summary>
    /// Screen-pixel acquisition ring around a selected movable scene. The whole
    /// band stays scene-card hit at draw priority, while only the outside half
    /// starts an outward resize; the inside half remains an inward move.
    /// </summary>
    public const double WorkspaceSceneBlankEdgeAcquisitionScreenPixels = 10;

    /// <summary>
    /// Screen-pixel outside buffer continuing a selected scene's resize stroke
    /// when the pointer straddles the border before leaving the card.
    /// </summary>
    public const double WorkspaceSceneResizeHandleExitBufferScreenPixels = 6;

    /// <summary>
    /// Lowest usable zoom scale while panning across a large scene field.
    /// </summary>
    public const double ZoomMin = 0.05;

    /// <summary>
    /// Absolute floor retained for existing tests and zoom guards while
    /// <see cref="ZoomMin"/> tracks the current UI canvases.
    /// </summary>
    public const double ZoomAbsoluteMin = 0.001;

    /// <summary>
    /// Highest usable zoom scale.
    /// </summary>
    public const double ZoomMax = 10;

    /// <summary>
    /// Multiplicative zoom step per wheel notch or second of key-held zoom.
    /// </summary>
    public const double ZoomStepFactor = 1.1;

    /// <summary>
    /// Minimum difference in zoom scale that still counts as an actual change;
    /// below this the canvas skips redrawing an imperceptible step.
    /// </summary>
    public const double ZoomMinDelta = 0.0001;

    /// <summary>
    /// Interval between zoom/pan animation frames, about 60 frames per second.
    /// </summary>
    public const int FrameIntervalMilliseconds = 16;

    /// <summary>
    /// How far (screen pixels) one held arrow/WASD pan gesture travels.
    /// </summary>
    public const double PanStepPixels = 80;
}
