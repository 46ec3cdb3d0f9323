namespace Elvoro.AvaloniaUI.Corkboard.ViewModels;

/// <summary>
/// The corkboard's single placement tool: none, or dragging a region of
/// whitespace out to place a scene, frame, or label at a size.
/// </summary>
public enum CorkboardPlacementTool
{
    /// <summary>
    /// None means presses select and drag instead of placing.
    /// </summary>
    None,
    Scene,
    Frame,
    Label,
}
