/*
 * Sets a tag's icon glyph, weight and colour hex through the shared property-set base, reporting
 * the change as metadata. Every constructor leads to the first one, which wraps a resolver that
 * throws a validation error once the id finds no tag.
 */
using System;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Glyph;

/// <summary>Sets (or clears, with a blank glyph) a tag's icon glyph, weight and colour.</summary>
public class SetTagGlyphCommand : PropertySetCommand<BaseTag, (string, string, string)>
{
    /// <summary>
    /// Normalize runs once here, so the stored target is already trimmed and keeps weight and
    /// colour only when there is a glyph.
    /// </summary>
    public SetTagGlyphCommand(
        Func<TagId, BaseTag> resolveTag, TagId tagId,
        string newGlyph, string newWeight, string newColorHex)
        : base(
            () => resolveTag(tagId) ??
                  throw new HighLevelValidateException("The tag no longer exists."),
            Normalize(newGlyph, newWeight, newColorHex),
            t => (t.IconGlyph, t.IconWeight, t.IconColorHex),
            (t, v) => t.SetIconGlyph(v.Item1, v.Item2, v.Item3),
            t => t.CloneShallow(),
            changeAspects: ChangeAspects.Metadata)
    { }

    /// <summary>
    /// The registry delegate is called again on every lookup, so a replaced registry is seen.
    /// </summary>
    public SetTagGlyphCommand(
        Func<TagRegistry> resolveRegistry, TagId tagId,
        string newGlyph, string newWeight, string newColorHex)
        : this(id => resolveRegistry().FindTag(id), tagId, newGlyph, newWeight, newColorHex)
    { }

    /// <summary>
    /// Only the tag's id is kept, and the tag is found again in this registry each time.
    /// </summary>
    public SetTagGlyphCommand(
        TagRegistry registry, BaseTag tag,
        string newGlyph, string newWeight, string newColorHex)
        : this(() => registry, tag.Id, newGlyph, newWeight, newColorHex)
    { }

    public override string DisplayLabel => "Set tag icon";

    // Trim and collapse a blank to null; weight and colour are only kept alongside a glyph.
    private static (string Glyph, string Weight, string ColorHex) Normalize(
        string glyph, string weight, string colorHex)
    {
        // Example: glyph " star ", weight " ", colour " #fff" gives ("star", null, "#fff").
        string g = string.IsNullOrWhiteSpace(glyph) ? null : glyph.Trim();
        string w = g is null || string.IsNullOrWhiteSpace(weight) ? null : weight.Trim();
        string c = g is null || string.IsNullOrWhiteSpace(colorHex) ? null : colorHex.Trim();
        return (g, w, c);
    }
}
