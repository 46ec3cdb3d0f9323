namespace Elvoro.AvaloniaUI.Effects;

/// <summary>
/// The ambient overlays' render-stats hook. The app configures it once at startup (before any
/// overlay renders); each overlay then reports its frame time, the effect it drew and the time
/// since its previous frame whenever the hook says stats are on.
/// </summary>
public static class AmbientRenderDiagnostics
{
    private static Func<bool>? _isEnabled;
    private static Action<double, int, string, double>? _record;

    /// <summary>
    /// Sets the hook. <paramref name="record"/> receives (elapsed milliseconds, item count,
    /// effect type name, cadence milliseconds).
    /// </summary>
    public static void Configure(Func<bool> isEnabled, Action<double, int, string, double> record)
    {
        ArgumentNullException.ThrowIfNull(isEnabled);
        ArgumentNullException.ThrowIfNull(record);
        _isEnabled = isEnabled;
        _record = record;
    }

    /// <summary>True when a hook is configured and it reports stats as on.</summary>
    internal static bool IsEnabled => _record is not null && _isEnabled?.Invoke() == true;

    /// <summary>Reports one overlay frame; does nothing while stats are off.</summary>
    internal static void Record(double elapsedMilliseconds, int itemCount, string effectType, double cadenceMilliseconds)
    {
        if (!IsEnabled) return;
        _record!(elapsedMilliseconds, itemCount, effectType, cadenceMilliseconds);
    }
}
