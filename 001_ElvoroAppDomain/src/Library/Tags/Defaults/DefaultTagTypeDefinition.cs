using Elvoro.AppDomain.Library.Tags.TagItems;

namespace Elvoro.AppDomain.Library.Tags.Defaults;

/// <summary>
/// Pure data for a built-in tag type: the type template, the trait keys whitelisted for it, and the
/// extras among them that sit outside its curated field order.
///
/// ExtraWhitelistedTraits is optional.
/// </summary>
public sealed record DefaultTagTypeDefinition(
    TagType Type,
    IReadOnlyList<TraitKey> WhitelistedTraits,
    IReadOnlyList<TraitKey>? ExtraWhitelistedTraits = null);
