/*
 * Init-only reader display settings, where numeric sizes default to 0 and string keys default to
 * empty when not set.
 */
namespace Elvoro.Persistence.Dtos.Manifests;

public sealed class BetaReviewDisplayPreferencesDto
{
    public string FontFamily { get; init; } = string.Empty;
    public double FontSize { get; init; }
    public double LineHeight { get; init; }
    public double PageWidth { get; init; }
    public string ThemeKey { get; init; } = string.Empty;
    public bool FocusMode { get; init; }
    public string AmbientEffectKey { get; init; } = string.Empty;
}
