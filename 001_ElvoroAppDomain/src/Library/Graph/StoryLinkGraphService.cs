/*
 * Answers graph queries over tags: directed links built from trait annotations that point at other
 * tags, and location containment taken from the map. Every tag lookup goes through one definition
 * resolver, which also covers recycled definitions when a recycle bin is given. Outgoing links are
 * built per source tag on demand. Backlinks scan the full edge list that the library's query cache
 * gets from a builder over every tag the resolver lists.
 */
using Elvoro.AppDomain.Library.Tags;
using LocationTag = Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.LocationTag;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.VisualCore.Map;

namespace Elvoro.AppDomain.Library.Graph;

/// <summary>One directed trait link from the source tag to the annotation's target tag.</summary>
public sealed record StoryLink(BaseTag Source, BaseTag Target, Guid TraitKeyId, string Label);

/// <summary>Read-only query surface over graph-shaped trait links and map containment.</summary>
public sealed class StoryLinkGraphService
{
    private readonly LibraryManager _library;
    private readonly LibraryDefinitionResolver _definitions;
    private readonly bool _includeRecycledDefinitions;
    private readonly MapContainmentIndex _containment;

    public StoryLinkGraphService(LibraryManager library, RecycleBin? recycleBin = null, MapManager? map = null)
    {
        _library = library;
        _definitions = new LibraryDefinitionResolver(_library, recycleBin);
        // The flag is handed to the query cache with each edge request, recording whether the
        // builder's tag set includes recycled definitions.
        _includeRecycledDefinitions = recycleBin is not null;
        _containment = MapContainmentProjector.Project(map);
    }

    public IReadOnlyList<StoryLink> OutgoingLinks(TagId tagId)
    {
        var source = _definitions.FindTag(tagId);
        // An id the resolver cannot find yields an empty list, not null.
        return source is null ? Array.Empty<StoryLink>() : EdgesFor(source);
    }

    public IReadOnlyList<StoryLink> Backlinks(TagId tagId) =>
        AllEdges().Where(edge => edge.Target.Id == tagId).ToList();

    /// <summary>
    /// All links sharing a trait key name fall into one group, even when their key ids differ.
    /// </summary>
    public ILookup<string, BaseTag> RelationshipsByLabel(TagId tagId) =>
        OutgoingLinks(tagId).ToLookup(edge => edge.Label, edge => edge.Target);

    public IReadOnlyList<BaseTag> ContainmentPath(TagId tagId, MapImageId? mapImageId = null)
    {
        // With a map image the path is taken within that image; without one the primary path is
        // used.
        var ids = mapImageId is { } id
            ? _containment.Path(id.Value, tagId.Value)
            : _containment.PrimaryPath(tagId.Value);
        // Ids that no longer resolve, or that resolve to non-location tags, are dropped by OfType,
        // so the result can be shorter than the id path.
        return ids
            .Select(id => _definitions.FindTag(new TagId(id)))
            .OfType<LocationTag>()
            .Cast<BaseTag>()
            .ToArray();
    }

    public IReadOnlyList<LocationTag> ContainedLocations(TagId tagId) =>
        _containment.PrimaryChildren(tagId.Value)
            .Select(id => _definitions.FindTag(new TagId(id)))
            .OfType<LocationTag>()
            .ToArray();

    public IReadOnlyList<StoryLink> AllEdges() =>
        _library.QueryCache.AllEdges(
            _includeRecycledDefinitions,
            () => _definitions.AllTags().SelectMany(EdgesFor).ToList());

    private IReadOnlyList<StoryLink> EdgesFor(BaseTag sourceTag)
    {
        var links = new List<StoryLink>();
        foreach (var trait in sourceTag.TraitFolder.GetAllTraits())
            foreach (var annotation in trait.Annotations.Items)
            {
                // Annotations with no target tag give no link, and targets the resolver cannot
                // find are skipped, so every returned link has a resolved target.
                if (annotation.TagId is not { } targetId)
                    continue;
                var target = _definitions.FindTag(targetId);
                if (target is null)
                    continue;
                links.Add(new StoryLink(sourceTag, target, trait.Key.Id.Value, trait.Key.Name));
            }
        return links;
    }
}
