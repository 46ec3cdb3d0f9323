using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.VisualCore.Effects;

namespace Elvoro.Rendering.Effects;

/// <summary>A user-selectable ambient effect.</summary>
public sealed class AmbientEffectChoice
{
    /// <summary>
    /// A null factory marks an entry that renders nothing, as "None" does.
    /// </summary>
    internal AmbientEffectChoice(string label, AmbientEffectType type,
        Func<IAmbientEffect> factory, bool darkOnly = false)
    {
        Label = label;
        Type = type;
        Factory = factory;
        DarkOnly = darkOnly;
    }

    public string Label { get; }
    public AmbientEffectType Type { get; }
    public bool DarkOnly { get; }
    internal Func<IAmbientEffect> Factory { get; }
}

/// <summary>The catalog of ambient effects offered to the user.</summary>
public static class AmbientEffectCatalog
{
    /// <summary>Every selectable effect, in display order.</summary>
    public static IReadOnlyList<AmbientEffectChoice> Items { get; } =
    [
        new("None", AmbientEffectType.None, factory: null),
        new("Rainstorm", AmbientEffectType.RainyWindow, static () => new RainyWindowEffect()),
        new("Fog", AmbientEffectType.Fog, static () => new FogEffect()),
        new("Spooky", AmbientEffectType.Spooky, static () => new SpookyEffect()),
        new("Lava Lamp", AmbientEffectType.LavaLamp, static () => new LavaLampEffect()),
        new("Fireplace", AmbientEffectType.Fireplace, static () => new FireplaceEffect()),
        new("Autumn", AmbientEffectType.Autumn, static () => new Effects.Season.AutumnEffect()),
        new("Winter", AmbientEffectType.Winter, static () => new Effects.Season.WinterEffect()),
        new("Spring", AmbientEffectType.Spring, static () => new Effects.Season.SpringEffect()),
        new("Summer", AmbientEffectType.Summer, static () => new Effects.Season.SummerEffect()),
        new("Plant Caustics", AmbientEffectType.PlantCaustics, static () => new PlantCausticsEffect()),
        new("Night Sky", AmbientEffectType.NightSky, static () => new NightSkyEffect(), darkOnly: true),
    ];

    /// <summary>
    /// Dark mode offers every item, so the full list is reused as is.
    /// </summary>
    private static readonly IReadOnlyList<AmbientEffectChoice> DarkChoices = Items;
    /// <summary>
    /// Built once at type load; it keeps display order and drops only dark-only items.
    /// </summary>
    private static readonly IReadOnlyList<AmbientEffectChoice> LightChoices =
        Items.Where(item => !item.DarkOnly).ToList();
    /// <summary>
    /// ToDictionary throws on a duplicate type, so each AmbientEffectType may appear only once in
    /// Items.
    /// </summary>
    private static readonly IReadOnlyDictionary<AmbientEffectType, AmbientEffectChoice> ByType =
        Items.ToDictionary(item => item.Type);

    /// <summary>Effects eligible for the current theme — all of them when
    /// dark, every effect except the dark-only ones (Night Sky) in light mode.</summary>
    public static IReadOnlyList<AmbientEffectChoice> ItemsFor(bool isDark)
        => isDark ? DarkChoices : LightChoices;

    /// <summary>True for effects that only the dark theme offers.</summary>
    public static bool IsDarkOnly(AmbientEffectType type)
        => ByType.TryGetValue(type, out var item) && item.DarkOnly;

    /// <summary>Creates the renderer for <paramref name="type"/>,
    /// or null for <see cref="AmbientEffectType.None"/>.</summary>
    internal static IAmbientEffect Create(AmbientEffectType type)
        => ByType.TryGetValue(type, out var item) ? item.Factory?.Invoke() : null;
}
