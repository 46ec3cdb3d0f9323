using System;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.VisualCore.Effects;

namespace Elvoro.AvaloniaUI.Effects;

/// <summary>
/// Platform-truth ambient environment: the desktop settings surface —
/// where the user's effect and intensity live — composed with the current theme
/// appearance. One instance serves every window.
/// </summary>
internal sealed class DesktopAmbientEnvironment : IAmbientEnvironment
{
    private readonly ISettingsService _settings;
    private readonly IThemeService _themes;

    public DesktopAmbientEnvironment(ISettingsService settings, IThemeService themes)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _themes = themes ?? throw new ArgumentNullException(nameof(themes));
        // Both subscriptions last for the instance's lifetime; it never unsubscribes.
        _settings.Changed += OnSettingsChanged;
        _themes.Changed += OnThemeChanged;
    }

    public AmbientEffectType Effect => _settings.Current.AmbientEffect;

    /// <summary>
    /// Narrowed to float on every read; the setting's value is cast, not clamped.
    /// </summary>
    public float Intensity => (float)_settings.Current.AmbientEffectIntensity;

    // Read the theme every time: a cached flag would need its own invalidation discipline.
    public bool IsDark => _themes.Current.IsDark;

    public event Action? Changed;

    /// <summary>
    /// The settings argument is ignored; listeners re-read Effect, Intensity and IsDark from the
    /// sources.
    /// </summary>
    private void OnSettingsChanged(UserSettings settings) => Changed?.Invoke();

    private void OnThemeChanged() => Changed?.Invoke();
}
