namespace Elvoro.AvaloniaUI.Analytics.ViewModels;

/// <summary>
/// A chart pane that marks and frames a set of requested scenes, e.g. the scenes a drill-in
/// arrived with.
/// </summary>
public interface ISceneFocusPane
{
    /// <summary>The scenes the pane should mark; empty when none are requested.</summary>
    IReadOnlyList<Guid> RequestedFocusSceneIds { get; set; }
}
