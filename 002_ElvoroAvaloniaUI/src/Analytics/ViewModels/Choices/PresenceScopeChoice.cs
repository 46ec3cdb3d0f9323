using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

/// <summary>
/// One row of the presence dimension picker: a tag <see cref="Type"/>, or the
/// "Notes referenced" scope (<see cref="IsNoteReferences"/>).
/// </summary>
public sealed record PresenceScopeChoice(TagType? Type, bool IsNoteReferences, string Display) : IPickerEntity
{
    public string Name => Display;
    public string TypeName => "Presence scopes";

    /// <summary>The type's icon asset — an uploaded icon outranks the glyph ladder.</summary>
    public ImageAsset? IconAsset => Type?.IconAsset;
    /// <summary>
    /// With no uploaded asset, a typeless row shows "notebook" for the notes scope and "tag" for
    /// all tags; any asset suppresses the glyph entirely.
    /// </summary>
    public string? IconGlyph => IconAsset is null ? Type is null ? IsNoteReferences ? "notebook" : "tag" : TagIconLadder.Glyph(Type) : null;
    /// <summary>
    /// Typeless rows (all tags, notes referenced) always draw bold; typed rows take their weight
    /// from the ladder.
    /// </summary>
    public PhosphorWeight IconWeight => Type is null ? PhosphorWeight.Bold : TagIconLadder.Weight(Type);
    public string? IconColorHex => Type?.Color.BodyColor;
}

/// <summary>Builds the presence dimension's choices from a project's tag types.</summary>
internal static class PresenceScopeChoiceFactory
{
    /// <summary>
    /// Order is fixed: "All tags" first, one row per type in input order, "Notes referenced" last;
    /// an empty list still yields those two rows.
    /// </summary>
    internal static IReadOnlyList<PresenceScopeChoice> Build(IReadOnlyList<TagType> types) =>
    [
        new PresenceScopeChoice(null, false, "All tags"),
        .. types.Select(type => new PresenceScopeChoice(type, false, type.Name)),
        new PresenceScopeChoice(null, true, "Notes referenced"),
    ];
}
