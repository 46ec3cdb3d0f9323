namespace Elvoro.AppDomain.GlobalSupport.Structures;

/// <summary>
/// Discriminates what kind of asset the Image Gallery is currently displaying.
/// </summary>
public enum AssetKind
{
    /// <summary>
    /// Only two kinds exist, so a gallery switch over this enum handles every case with Image and
    /// Icon.
    /// </summary>
    Image,
    Icon
}
