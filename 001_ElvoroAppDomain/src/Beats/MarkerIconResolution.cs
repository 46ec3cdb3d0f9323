namespace Elvoro.AppDomain.Beats;

/// <summary>
/// Read-time resolution of a <see cref="Marker"/>'s icon. A marker's own glyph wins; a seeded
/// default marker without one falls back to its seeded glyph, and any other marker to a single
/// consistent default glyph, so an unthemed marker never renders blank.
/// </summary>
public static class MarkerIconResolution
{
    public const string DefaultGlyph = "map-pin";

    public static string Glyph(Marker marker)
    {
        ArgumentNullException.ThrowIfNull(marker);
        // A whitespace glyph counts as absent here, although SetIcon would already have stored
        // null for it.
        return !string.IsNullOrWhiteSpace(marker.IconGlyph)
            ? marker.IconGlyph!
            : (SeededById.Value.TryGetValue(marker.Id.Value, out DefaultMarkerDefinition? seed)
                ? seed.IconGlyph
                : DefaultGlyph);
    }

    /// <summary>The marker's effective icon tint: the persisted IconColorHex, else the seeded
    /// default's explicit color, else ColorHex. The seeded markers carry #FFF8ED.</summary>
    public static string EffectiveColorHex(Marker marker)
    {
        ArgumentNullException.ThrowIfNull(marker);
        // Only null falls through to the next step. A blank IconColorHex set directly is returned
        // as is.
        return marker.IconColorHex
            ?? (SeededById.Value.TryGetValue(marker.Id.Value, out DefaultMarkerDefinition? seed)
                ? seed.IconColorHex
                : marker.ColorHex);
    }

    /// <summary>
    /// Built once on first use and keyed by Guid. ToDictionary throws if two definitions share an
    /// Id, which would surface on the first icon lookup.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<Guid, DefaultMarkerDefinition>> SeededById =
        new(() => MarkerRegistry.DefaultDefinitions.ToDictionary(definition => definition.Id));
}
