namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// Decides whether a still-settling (glide) settled-frame snapshot may be blitted again
/// in place of a full paint-tree replay, or must be invalidated and re-recorded.
///
/// A snapshot is a raster picture of the whole canvas at one specific camera scale,
/// valid while the camera translates at that scale. It is safe to reuse across repeated
/// clean still frames, as long as nothing else about the canvas's visual content has
/// changed since it was captured. It must be invalidated whenever that content may have
/// changed:
/// <list type="bullet">
/// <item>Content other than the camera is animating while a genuine camera glide is in
/// flight in the same window.</item>
/// <item>Content changed since capture for any other stored-state reason.</item>
/// <item>The render viewport's effective surface size changed since capture.</item>
/// <item>The camera scale drifted too far from the scale the snapshot was captured at:
/// beyond the recapture scale ratio threshold the recorded picture is too stale to keep
/// believing, so it is invalidated and re-recorded at the live scale.</item>
/// </list>
///
/// Extracted as a pure, GPU-free function so a plain xunit fact can cover every branch
/// without a headful backend; this file owns the actual decision logic.
/// </summary>
internal static class GlideSnapshotPolicy
{
    /// <summary>
    /// Returns whether a candidate still-settling (glide) settled-frame snapshot is
    /// reusable as-is on this frame (a cheap blit in place of a full paint replay), or
    /// must be invalidated and re-recorded.
    /// </summary>
    /// <param name="cameraAnimating">Whether a genuine camera glide was in flight this
    /// frame (the snapshot path's entry condition).</param>
    /// <param name="otherContentAnimating">Whether anything besides the camera was
    /// projecting an actual-animation presentation this frame.</param>
    /// <param name="contentChangedSinceCapture">The canvas's stored content has changed
    /// since the snapshot was captured.</param>
    /// <param name="hasSnapshot">Whether a candidate still-settling snapshot exists
    /// (false on the very first glide frame after settling begins).</param>
    /// <param name="viewportUnchangedSinceCapture">True exactly when the render viewport's
    /// effective surface size (width/height/render scaling) is unchanged since the snapshot
    /// was captured.</param>
    /// <param name="capturedScale">The camera's zoom scale at the moment this snapshot
    /// was captured (meaningless when <paramref name="hasSnapshot"/> is false).</param>
    /// <param name="liveScale">The camera's current zoom scale.</param>
    /// <param name="recaptureScaleRatioThreshold">
    /// How many times larger (in either direction) <paramref name="liveScale"/> may
    /// drift from <paramref name="capturedScale"/> before reusing the snapshot stops
    /// being acceptable and forces a re-record at the live scale. Must be greater than 1.
    /// </param>
    public static bool ShouldBlit(bool cameraAnimating, bool otherContentAnimating,
        bool contentChangedSinceCapture, bool hasSnapshot, bool viewportUnchangedSinceCapture,
        double capturedScale, double liveScale, double recaptureScaleRatioThreshold)
    {
        // Any one of these stored-state conditions forces a re-record, and they are checked before
        // the scale ratio.
        if (!cameraAnimating || !hasSnapshot || !viewportUnchangedSinceCapture
            || otherContentAnimating
            || contentChangedSinceCapture)
        {
            return false;
        }

        // Rejects non-positive scales, which would make the ratio meaningless or cause division by
        // zero, and thresholds of 1 or less, which would leave an empty or inverted band.
        if (capturedScale <= 0 || liveScale <= 0 || recaptureScaleRatioThreshold <= 1.0)
        {
            return false;
        }

        // The band is symmetric in ratio terms. With threshold 2 and capture at 1.0, any live
        // scale from 0.5 to 2.0 reuses the snapshot.
        double ratio = liveScale / capturedScale;
        return ratio <= recaptureScaleRatioThreshold
            && ratio >= 1.0 / recaptureScaleRatioThreshold;
    }
}
