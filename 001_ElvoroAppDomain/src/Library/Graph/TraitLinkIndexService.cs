/*
 * Builds the project's trait link index from two fact lists and hands the build to the library's
 * query cache. Edge facts come from every trait annotation that names a target tag, on any
 * definition the resolver lists. Ancestry facts record, for each trait key, the chain of folders
 * above it. Both lists are gathered inside the delegate passed to the cache.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Library.Graph;

namespace Elvoro.AppDomain.Library.Graph;

/// <summary>Read-only service that derives the project's complete trait link graph.</summary>
public sealed class TraitLinkIndexService
{
    private readonly LibraryManager _library;
    private readonly LibraryDefinitionResolver _definitions;
    private readonly bool _includeRecycledDefinitions;

    public TraitLinkIndexService(LibraryManager library, RecycleBin? recycleBin = null)
    {
        _library = library;
        _definitions = new LibraryDefinitionResolver(_library, recycleBin);
        _includeRecycledDefinitions = recycleBin is not null;
    }

    /// <summary>Returns the cached index built from every library definition, plus recycled ones when a recycle bin is given.</summary>
    public TraitLinkIndex Index() =>
        _library.QueryCache.TraitLinkIndex(_includeRecycledDefinitions, () =>
            TraitLinkIndexCalculator.Calculate(BuildEdgeFacts(), BuildKeyAncestryFacts()));

    private IReadOnlyList<TraitLinkEdgeFact> BuildEdgeFacts()
    {
        var facts = new List<TraitLinkEdgeFact>();
        foreach (var tag in _definitions.AllTags())
        foreach (var trait in tag.TraitFolder.GetAllTraits())
        foreach (var annotation in trait.Annotations.Items)
        {
            if (annotation.TagId is not { } targetId)
                continue;
            // Unlike the story link graph, targets the resolver cannot find are kept and flagged
            // as dangling instead of skipped.
            var isDangling = _definitions.FindTag(targetId) is null;
            facts.Add(new TraitLinkEdgeFact(
                tag.Id.Value,
                targetId.Value,
                trait.Key.Id.Value,
                trait.Key.Name,
                isDangling));
        }
        return facts;
    }

    private IReadOnlyList<TraitKeyAncestryFact> BuildKeyAncestryFacts()
    {
        var facts = new List<TraitKeyAncestryFact>();
        // The walk starts at the root with no ancestors, so the root's id heads every chain.
        CollectAncestry(_library.TraitRoot, Array.Empty<Guid>(), facts);
        return facts;
    }

    private static void CollectAncestry(
        TraitKeyFolder folder,
        IReadOnlyList<Guid> ancestorFolderIds,
        List<TraitKeyAncestryFact> facts)
    {
        // Each level builds a fresh list, so sibling folders never share or alter one another's
        // chain. Example: root R holding folder A holding key K gives K the chain [R, A], root
        // first.
        var folderIds = ancestorFolderIds.Append(folder.Id.Value).ToList();
        foreach (var item in folder.Items.Items)
        {
            if (item is TraitKey key)
                facts.Add(new TraitKeyAncestryFact(key.Id.Value, folderIds));
            else if (item is TraitKeyFolder childFolder)
                CollectAncestry(childFolder, folderIds, facts);
        }
    }
}
