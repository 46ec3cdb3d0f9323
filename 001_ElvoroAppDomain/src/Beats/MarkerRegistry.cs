/*
 * Keeps the story's markers in a NamedIdentitySet and delegates adding, removing and renaming to
 * it. The parameterless constructor seeds one marker per entry of DefaultDefinitions, while the
 * set-taking constructor wraps an existing set without seeding, which is how both clones are
 * built. MarkerIconResolution builds its Id lookup from DefaultDefinitions, so a seeded marker
 * with no glyph of its own still resolves to its seeded glyph and tint.
 */
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.VisualCore.Analytics;

namespace Elvoro.AppDomain.Beats;

/// <summary>
/// Owns the story's markers: named, colored, expressive meanings used to tag scene beats. The
/// parameterless constructor seeds the built-in markers.
/// </summary>
public sealed class MarkerRegistry : ICloneable<MarkerRegistry>, IDeepCloneable<MarkerRegistry>
{
    /// <summary>
    /// A seeded marker's MarkerId wraps one of these Guids; that shared value is what lets
    /// MarkerIconResolution recognize it later.
    /// </summary>
    public static readonly Guid DefaultSetupId = AnalyticsSeededDefinitionIds.SetupMarker;
    public static readonly Guid DefaultConflictId = AnalyticsSeededDefinitionIds.ConflictMarker;
    public static readonly Guid DefaultTurnId = AnalyticsSeededDefinitionIds.TurnMarker;
    public static readonly Guid DefaultRevealId = AnalyticsSeededDefinitionIds.RevealMarker;
    public static readonly Guid DefaultReactionId = AnalyticsSeededDefinitionIds.ReactionMarker;
    public static readonly Guid DefaultTransitionId = AnalyticsSeededDefinitionIds.TransitionMarker;
    public static readonly Guid DefaultIncitingIncidentId = AnalyticsSeededDefinitionIds.IncitingIncidentMarker;
    public static readonly Guid DefaultMidpointId = AnalyticsSeededDefinitionIds.MidpointMarker;
    public static readonly Guid DefaultClimaxId = AnalyticsSeededDefinitionIds.ClimaxMarker;
    public static readonly Guid DefaultResolutionId = AnalyticsSeededDefinitionIds.ResolutionMarker;

    /// <summary>
    /// List order is the seeding order. MarkerIconResolution turns this list into a dictionary with
    /// ToDictionary, which throws if two entries share an Id.
    /// </summary>
    public static readonly IReadOnlyList<DefaultMarkerDefinition> DefaultDefinitions =
    [
        new(DefaultSetupId, "Setup", "#A15A3C", "flag", "#FFF8ED"),
        new(DefaultIncitingIncidentId, "Inciting Incident", "#B8622E", "lightning", "#FFF8ED"),
        new(DefaultConflictId, "Conflict", "#9C4136", "sword", "#FFF8ED"),
        new(DefaultTurnId, "Turn", "#A67C3D", "arrows-clockwise", "#FFF8ED"),
        new(DefaultMidpointId, "Midpoint", "#6B3E66", "target", "#FFF8ED"),
        new(DefaultRevealId, "Reveal", "#B8923F", "eye", "#FFF8ED"),
        new(DefaultClimaxId, "Climax", "#8A3324", "mountains", "#FFF8ED"),
        new(DefaultReactionId, "Reaction", "#A15263", "heartbeat", "#FFF8ED"),
        new(DefaultResolutionId, "Resolution", "#7A5062", "check-circle", "#FFF8ED"),
        new(DefaultTransitionId, "Transition", "#6E4E7E", "shuffle", "#FFF8ED"),
    ];

    /// <summary>
    /// Takes the set as given and adds no defaults.
    /// </summary>
    public MarkerRegistry(NamedIdentitySet<Marker> keys)
    {
        Keys = keys;
    }

    public MarkerRegistry()
        : this(new NamedIdentitySet<Marker>())
    {
        SeedDefaults();
    }

    public NamedIdentitySet<Marker> Keys { get; }

    public void RegisterKey(Marker key)
    {
        Keys.Add(key);
    }

    public void UnregisterKey(Marker key)
    {
        Keys.Remove(key);
    }

    public void RenameKey(Marker key, string newName)
    {
        Keys.Rename(key, newName);
    }

    public Marker? FindById(MarkerId keyId)
    {
        // Linear scan over the set; returns null when no marker has that Id.
        return Keys.Items.FirstOrDefault(key => key.Id == keyId);
    }

    /// <summary>
    /// The new registry shares the same Marker instances with this one.
    /// </summary>
    public MarkerRegistry CloneShallow()
    {
        return new MarkerRegistry(Keys.CloneShallow());
    }

    public MarkerRegistry CloneDeep()
    {
        // Each marker is copied with Marker.CloneShallow, so renaming or re-icon-ing a copy leaves
        // the original untouched, though any IconAsset object is still shared.
        return new MarkerRegistry(Keys.Clone(key => key.CloneShallow()));
    }

    private void SeedDefaults()
    {
        foreach (DefaultMarkerDefinition definition in DefaultDefinitions)
        {
            Marker marker = new(new MarkerId(definition.Id), definition.Name, definition.ColorHex);
            // A nonblank seeded glyph makes SetIcon keep the tint and clear any image asset.
            marker.SetIcon(definition.IconGlyph, weight: null, definition.IconColorHex);
            Keys.Add(marker);
        }
    }

}
