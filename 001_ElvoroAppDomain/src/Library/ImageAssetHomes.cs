using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Library;

/// <summary>
/// Project-owned image resolution. The project LIBRARY is the first home for
/// an ImageAssetId, but a recycled project may still own the same AssetId.
/// This type is the single project-scoped seam that sees both homes.
/// </summary>
public static class ImageAssetHomes
{
    public static ImageAsset? Resolve(
        LibraryManager library,
        RecycleBin recycle,
        AssetId assetId)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(recycle);

        // The library wins: a recycled asset with the same id is returned only when the library
        // lacks it.
        if (library.Assets.Contains(assetId.Value))
        {
            return library.Assets.GetById(assetId.Value);
        }

        // Linear scan of the recycle bin; if duplicates exist, the first matching image is
        // returned.
        return recycle.Items.Items
            .OfType<ImageAsset>()
            .FirstOrDefault(asset => asset.Id == assetId);
    }

    public static IEnumerable<ImageAsset> All(LibraryManager library, RecycleBin recycle)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(recycle);

        // No de-duplication, so an id present in both homes is yielded twice, library copy first.
        return library.GetAllAssets().Concat(recycle.Items.Items.OfType<ImageAsset>());
    }
}
