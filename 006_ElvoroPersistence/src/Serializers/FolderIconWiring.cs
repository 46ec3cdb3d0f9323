using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Structures.Pools;
using Elvoro.Core.Structures.Trees;
using Elvoro.Persistence.SaveFeatures;

namespace Elvoro.Persistence.Serializers;

/// <summary>
/// Shared discipline for applying the three-field presentation icon of a persisted folder or collection.
/// </summary>
/// <remarks>
/// Every presented, iconable aggregate carries three persisted icon fields — a glyph, an optional weight, and an
/// optional color — exactly as an instrument carries them, alongside the nullable library image asset reference
/// shared by all icon-bearing aggregates. The glyph and image are alternative icon shapes for one subject: a
/// persisted record carrying both is contradictory and fails closed, matching the recommended-asset pairing
/// invariant. Applying the icon to a reconstructed folder is identical across every folder variant and the
/// exploration collection; only the folder type and the source record differ. This helper owns the shared
/// discipline so each serializer supplies only those differences — removing four near-identical copies that
/// would otherwise diverge in nothing but the type and the diagnostic name.
/// </remarks>
internal static class FolderIconWiring
{    /// <summary>
    /// Applies a persisted icon to a reconstructed folder: either the icon asset reference or the three-field
    /// glyph/weight/color triple, validating the asset exists in the pool and that the two icon shapes are not
    /// contradictory. Fails closed with a precise, entity-named diagnostic before the aggregate is usable.
    /// </summary>
    /// <param name="folder">The reconstructed folder to apply the icon to.</param>
    /// <param name="entityId">The persisted entity identity, for diagnostics.</param>
    /// <param name="entityLabel">The persisted entity kind label, for diagnostics (e.g. "folder" or "collection").</param>
    /// <param name="iconGlyph">The persisted icon glyph token, or null.</param>
    /// <param name="iconWeight">The persisted icon weight token, or null.</param>
    /// <param name="iconColorHex">The persisted icon color hex token, or null.</param>
    /// <param name="iconAssetId">The persisted library image asset reference, or null.</param>
    /// <param name="pool">The authored-object pool the canonical snapshot stream restored, holding the image asset.</param>
    public static void ApplyIcon<TItem>(
        ExploreFolder<TItem> folder,
        Guid entityId,
        string entityLabel,
        string? iconGlyph,
        string? iconWeight,
        string? iconColorHex,
        Guid? iconAssetId,
        ObjectPool pool)
        where TItem : class, IExplore
    {
        // A referenced icon asset must exist in the pool the canonical stream restored; fail closed otherwise so a
        // folder never carries a dangling icon reference into attach, tree re-open, or delete cascade.
        if (iconAssetId is Guid id && !pool.TryGet<ImageAsset>(id, out _))
            throw new PersistenceException($"{entityLabel} {entityId:D} references missing icon {nameof(ImageAsset)} {id:D}.", $"extract canonical {entityLabel} record");

        // The glyph and image are alternative icon shapes for one subject; a record carrying both is contradictory.
        if (iconGlyph is not null && iconAssetId is not null)
            throw new PersistenceException(
                $"{entityLabel} {entityId:D} carries both an authored icon glyph ({iconGlyph}) and an icon " +
                $"asset id ({iconAssetId:D}); the two icon shapes are mutually exclusive.",
                $"extract canonical {entityLabel} record");

        // The weight and color qualify the glyph and have nothing to qualify without it.
        if (iconGlyph is null && (iconWeight is not null || iconColorHex is not null))
            throw new PersistenceException(
                $"{entityLabel} {entityId:D} carries an icon weight/color with no glyph to apply them to.",
                $"extract canonical {entityLabel} record");

        // SetIconAsset clears any glyph and SetIconGlyph clears any image, so only the persisted shape of the
        // icon is applied; a folder that never carried one keeps the parameterless glyph and the cleared image.
        if (iconAssetId is not null)
            folder.SetIconAsset(iconAssetId);
        else
            folder.SetIconGlyph(iconGlyph, iconWeight, iconColorHex);
    }
}
