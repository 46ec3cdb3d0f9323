using System.Collections.Generic;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Library.Reading;

/// <summary>
/// Everything the Tag read-only view needs for one tag.
/// Pure data: no behavior.
/// </summary>
public sealed record TagReadFacts(
    TagId TagId,
    string TagName,
    string TypeName,
    string ColorHex,
    int PovSceneCount,
    bool IsThreadTag,
    IReadOnlyList<TagReadArticleBlock> ArticleBlocks,
    IReadOnlyList<TagReadLink> Backlinks,
    IReadOnlyList<TagReadInitialRelationship> InitialRelationships,
    IReadOnlyList<TagReadRelationshipGroup> RelationshipGroups,
    IReadOnlyList<TagReadRelationshipGroup> ReverseRelationshipGroups,
    IReadOnlyList<TagReadBreadcrumb> ContainmentBreadcrumbs,
    IReadOnlyList<TagReadLink> ContainedTags,
    IReadOnlyList<TagReadAppearance> Appearances,
    IReadOnlyList<TagReadProgression> Progression,
    IReadOnlyList<ImageAsset> GalleryImages);
