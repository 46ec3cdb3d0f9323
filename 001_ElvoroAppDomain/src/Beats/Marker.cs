using System;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Beats;

/// <summary>
/// A named, colored marker used to tag scene beats, e.g. "Setup", "Conflict", "Climax".
/// </summary>
public sealed class Marker : Identity<Marker, MarkerId>, IRecyclable, IName, ICloneable<Marker>, ILibraryDefinitionExplore
{
    /// <summary>
    /// Used whenever a blank color is passed to the constructor, and also as the tint fallback's
    /// last step through ColorHex.
    /// </summary>
    public const string FallbackColorHex = "#808080";

    public Marker(MarkerId id, string name, string colorHex)
        : base(id)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Marker name cannot be empty.", nameof(name));
        }

        Name = name;
        // Only the constructor normalizes; the ColorHex setter accepts any value, including blank.
        ColorHex = string.IsNullOrWhiteSpace(colorHex) ? FallbackColorHex : colorHex;
    }

    public Marker(string name)
        : this(MarkerId.New(), name, FallbackColorHex)
    {
    }

    public string Name { get; set; }

    /// <summary>Hex color; a blank color at construction becomes <see cref="FallbackColorHex"/>.</summary>
    public string ColorHex { get; set; }

    /// <summary>
    /// Optional built-in icon glyph name, e.g. "flag". Null means unthemed; see
    /// <see cref="MarkerIconResolution"/> for the fallback.
    /// </summary>
    public string? IconGlyph { get; set; }

    /// <summary>Optional custom (image) icon. Null for unthemed markers.</summary>
    public ImageAsset? IconAsset { get; set; }

    /// <summary>Optional glyph weight (light/regular/bold/fill). Null means no override.</summary>
    public string? IconWeight { get; set; }

    /// <summary>Optional icon tint as hex ("#3F6FA0"); null means the seeded default or <see cref="ColorHex"/>.</summary>
    public string? IconColorHex { get; set; }

    /// <summary>
    /// Replaces the marker's icon with a built-in glyph (weight and color), clearing any custom
    /// image. A null/blank glyph clears the glyph, weight and color but leaves any custom image.
    /// </summary>
    public void SetIcon(string? glyph, string? weight, string? colorHex)
    {
        IconGlyph = NormalizeGlyph(glyph);
        // Weight and color only mean something next to a glyph, so a cleared glyph drops them too.
        // Clearing the glyph leaves IconAsset as it was.
        IconWeight = IconGlyph == null ? null : NormalizeGlyph(weight);
        IconColorHex = IconGlyph == null ? null : NormalizeGlyph(colorHex);
        // The image is cleared only when a real glyph is set, so at most one icon kind stays
        // active.
        if (IconGlyph != null)
        {
            IconAsset = null;
        }
    }

    /// <summary>
    /// Replaces the marker's icon with a custom (image) asset, clearing any glyph and its weight/color
    /// overrides. A null asset clears the image only and leaves any glyph in place.
    /// </summary>
    public void SetIconAsset(ImageAsset? asset)
    {
        IconAsset = asset;
        if (asset == null)
        {
            // A null asset clears only the image; a glyph already set stays in place.
            return;
        }

        IconGlyph = null;
        IconWeight = null;
        IconColorHex = null;
    }

    private static string? NormalizeGlyph(string? value)
    {
        // The same trim-or-null rule serves glyph, weight and color, so "  " becomes null and "
        // bold " becomes "bold".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// The copy keeps the same Id, so it is the same marker for identity purposes. IconAsset is
    /// shared by reference, not copied.
    /// </summary>
    public Marker CloneShallow()
    {
        return new Marker(Id, Name, ColorHex)
        {
            IconGlyph = IconGlyph,
            IconAsset = IconAsset,
            IconWeight = IconWeight,
            IconColorHex = IconColorHex,
        };
    }
}
