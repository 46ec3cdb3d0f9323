using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// One thing a receipt's feedback can be told now refers to.
/// </summary>
public sealed record BetaRetargetChoice(Guid EntityId, string Name, string TypeName) : IIdentifiedPickerEntity
{
    /// <summary>
    /// With an empty type name the separator is left out, so no row ends in a dangling "·".
    /// </summary>
    public string Display => TypeName.Length > 0 ? $"{Name} · {TypeName}" : Name;

    public string IconGlyph => "folder";
}
