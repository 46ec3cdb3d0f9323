namespace Elvoro.VisualCore.Effects;

/// <summary>
/// The ambient effects a user can pick for the writing surface, in the order the catalog offers
/// them. None, the default, renders nothing.
/// </summary>
public enum AmbientEffectType
{
    None,
    RainyWindow,
    Fog,
    Spooky,
    LavaLamp,
    Fireplace,
    Autumn,
    Winter,
    Spring,
    Summer,
    PlantCaustics,
    NightSky,
}
