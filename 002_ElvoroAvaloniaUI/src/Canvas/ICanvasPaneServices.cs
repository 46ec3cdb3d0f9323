namespace Elvoro.AvaloniaUI.Canvas;

/// <summary>
/// The services every canvas pane — node map or geography map — needs from the
/// shell, beyond its own per-node view: settings for the measurement system and
/// conversion policy, and the one ambient effect that renders beneath its
/// wallpaper.
///
/// Name says what it is, not what it's for: this is *canvas-pane* services,
/// which is why it lives in <c>Elvoro.AvaloniaUI.Canvas</c> and not
/// <c>Shell</c>. <c>Shell.Files.IProjectPaneServices</c> names the set of
/// shell-library services a pane can request (settings, file registry,
/// workspace-section hosting); this one names the subset a canvas pane needs
/// when it is present in a window or attached to the active document. It does
/// not mean "this pane belongs in the project shell" — see
/// <c>MapEditorViewModel.TransferWorkspaceTo()</c> for a canvas pane that moves
/// between the project library and a drafting window at runtime.
///
/// A component present in either host composes exactly this; the library
/// workspace adds what only it has (save scheduling, dirty state, the
/// workspace-section drawer). Settings are for preferences — like the
/// measurement system — that follow the user, not the story.
/// </summary>
public interface ICanvasPaneServices : Elvoro.AvaloniaUI.Effects.IAmbientRendererSource
{
    /// <summary>
    /// Settings follow the user rather than the story, such as the measurement system a canvas pane
    /// converts with.
    /// </summary>
    Elvoro.AppDomain.Settings.ISettingsService Settings { get; }
}
