using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// Resolved colors for one Passage Graph scene. All members are <see cref="RgbaColor"/>, so the palette is
/// platform-free.
/// </summary>
internal readonly record struct PassageGraphPalette(
    RgbaColor SceneFill,
    RgbaColor MomentFill,
    RgbaColor Edge,
    RgbaColor Label,
    RgbaColor RolePlant,
    RgbaColor RoleReveal,
    RgbaColor RoleMisdirect,
    RgbaColor RolePayoff,
    RgbaColor RelationshipAccent = default);
