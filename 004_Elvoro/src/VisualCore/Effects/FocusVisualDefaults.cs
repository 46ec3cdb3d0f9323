namespace Elvoro.VisualCore.Effects;

/// <summary>
/// Shared rules for the focus-reading surfaces' dimming.
/// </summary>
public static class FocusVisualDefaults
{
    /// <summary>
    /// Keeps a dim opacity inside the range an opacity can take, 0 to 1.
    /// </summary>
    public static double ClampDimOpacity(double value) => Math.Clamp(value, 0d, 1d);
}
