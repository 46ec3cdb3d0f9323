/*
 * Wraps an array of ViewerAsset values as a single positional record.
 */
namespace Elvoro.Viewer.Contracts.Media;

public sealed record ViewerAssetInventory(ViewerAsset[] Assets);
