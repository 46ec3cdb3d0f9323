namespace Elvoro.AvaloniaUI.FocusReading;

/// <summary>
/// Decides whether asymmetric auto-hide chrome should be visible.
/// </summary>
public static class FullscreenChromeAutoHide
{
    /// <summary>
    /// Determines whether chrome should be visible.
    /// </summary>
    /// <param name="isFullscreen">Whether fullscreen chrome behavior is active.</param>
    /// <param name="focusModeActive">Whether Focus Mode is active.</param>
    /// <param name="openPopupCount">Number of currently open popups.</param>
    /// <param name="pointerOverChrome">Whether the pointer is over the hide-able chrome.</param>
    /// <param name="pointerOverToolsRow">Whether the pointer is over the keep-visible tools row.</param>
    /// <returns>True when chrome should be visible; otherwise false.</returns>
    public static bool ShouldShowChrome(
        bool isFullscreen,
        bool focusModeActive,
        int openPopupCount,
        bool pointerOverChrome,
        bool pointerOverToolsRow)
    {
        // Chrome always shows outside fullscreen or outside Focus Mode. In fullscreen Focus Mode it
        // shows only while a popup is open (count above 0, so 0 or negative means none) or the
        // pointer is over the chrome or the tools row.
        return (!isFullscreen || !focusModeActive || openPopupCount > 0) || pointerOverChrome || pointerOverToolsRow;
    }
}
