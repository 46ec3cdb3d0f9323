using Elvoro.Core.Structures.Trees;

namespace Elvoro.Commands.AppDomain.Library.Folders;

/// <summary>
/// Complete folder-icon choice. Exactly one artwork source should be set:
/// <see cref="AssetId"/>, or the glyph trio when imported artwork is absent.
/// The undo value object - every command captures the prior quad and
/// reapplies it wholesale, so mode switches stay all-or-nothing.
/// </summary>
/// <param name="Glyph">A Phosphor-style icon name, or none for default.</param>
/// <param name="Weight">Fluent weight name, or none for regular.</param>
/// <param name="ColorHex">Explicit color hex, or none for theme-derived.</param>
/// <param name="AssetId">Imported asset id, or none for glyph artwork.</param>
internal readonly record struct FolderIconQuad(
    string? Glyph,
    string? Weight,
    string? ColorHex,
    Guid? AssetId)
{
    /// <summary>
    /// Captures one folder's complete current icon choice.
    /// </summary>
    public static FolderIconQuad From<TItem>(ExploreFolder<TItem> folder)
        where TItem : class, IExplore
    {
        ArgumentNullException.ThrowIfNull(folder);
        return new FolderIconQuad(
            folder.IconGlyph,
            folder.IconWeight,
            folder.IconColorHex,
            folder.IconAssetId);
    }

    /// <summary>
    /// Glyph choice with whitespace committed away.
    /// </summary>
    public static FolderIconQuad ForGlyph(
        string? glyph, string? weight, string? colorHex)
    {
        // A blank glyph becomes null, and that also nulls the weight and colour. For example, ("
        // ", "bold", "#fff") yields all nulls.
        var g = string.IsNullOrWhiteSpace(glyph) ? null : glyph.Trim();
        return new FolderIconQuad(
            g,
            g is null || string.IsNullOrWhiteSpace(weight) ? null : weight.Trim(),
            g is null || string.IsNullOrWhiteSpace(colorHex) ? null : colorHex.Trim(),
            null);
    }

    /// <summary>
    /// Imported-asset choice.
    /// </summary>
    public static FolderIconQuad ForAsset(Guid? assetId)
        => new(null, null, null, assetId);

    /// <summary>
    /// No stored choice: the default folder glyph.
    /// </summary>
    public static FolderIconQuad None => default;

    /// <summary>
    /// Applies the complete choice to one folder in one replacement.
    /// </summary>
    public void ApplyTo<TItem>(ExploreFolder<TItem> folder)
        where TItem : class, IExplore
    {
        ArgumentNullException.ThrowIfNull(folder);
        // All four fields are written, including nulls, so values from an earlier mode cannot
        // linger.
        folder.IconGlyph = Glyph;
        folder.IconWeight = Weight;
        folder.IconColorHex = ColorHex;
        folder.IconAssetId = AssetId;
    }
}
