/*
 * Sets a tag's profile-indicator glyph, weight and colour hex through the shared property-set
 * base, reporting the change as metadata. A tag that can no longer be found stops the command with
 * a validation error, and the requested values are normalized once, when the command is built.
 */
using System;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Tags.Glyph;

/// <summary>Sets (or clears, with a blank glyph) a tag's profile-indicator glyph, weight and colour.</summary>
public sealed class SetTagProfileGlyphCommand : PropertySetCommand<BaseTag, (string, string, string)>
{
    /// <summary>
    /// Both lambdas go through the profile members, so nothing here reads or writes the icon
    /// triple.
    /// </summary>
    public SetTagProfileGlyphCommand(
        Func<TagId, BaseTag> resolveTag, TagId tagId,
        string newGlyph, string newWeight, string newColorHex)
        : base(
            () => resolveTag(tagId) ??
                  throw new HighLevelValidateException("The tag no longer exists."),
            Normalize(newGlyph, newWeight, newColorHex),
            t => (t.ProfileGlyph, t.ProfileWeight, t.ProfileColorHex),
            (t, v) => t.SetProfileGlyph(v.Item1, v.Item2, v.Item3),
            t => t.CloneShallow(),
            changeAspects: ChangeAspects.Metadata)
    { }

    /// <summary>
    /// Looks the tag up with FindTag on whatever registry the delegate returns at each resolution.
    /// </summary>
    public SetTagProfileGlyphCommand(
        Func<TagRegistry> resolveRegistry, TagId tagId,
        string newGlyph, string newWeight, string newColorHex)
        : this(id => resolveRegistry().FindTag(id), tagId, newGlyph, newWeight, newColorHex)
    { }

    public override string DisplayLabel => "Set tag profile icon";

    /// <summary>
    /// Trims values and turns blanks into null, dropping weight and colour when the glyph is blank,
    /// so "  ", "bold", "#000" yields (null, null, null).
    /// </summary>
    private static (string Glyph, string Weight, string ColorHex) Normalize(
        string glyph, string weight, string colorHex)
    {
        string g = string.IsNullOrWhiteSpace(glyph) ? null : glyph.Trim();
        string w = g is null || string.IsNullOrWhiteSpace(weight) ? null : weight.Trim();
        string c = g is null || string.IsNullOrWhiteSpace(colorHex) ? null : colorHex.Trim();
        return (g, w, c);
    }
}
