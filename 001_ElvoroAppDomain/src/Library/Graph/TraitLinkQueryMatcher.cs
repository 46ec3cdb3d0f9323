/*
 * Finds, for each source tag, the best trait link matching a query made of a key fragment and an
 * optional target fragment. Trait keys are scored first by walking the key folder tree. Then each
 * scored key's edges are pulled from the index, and when a target fragment is given the target's
 * name is scored too. Lower scores are better throughout, and results are ordered by score, then
 * by source id.
 */
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.Core.Ids;
using Elvoro.Core.Text;
using Elvoro.VisualCore.Library.Graph;

namespace Elvoro.AppDomain.Library.Graph;

/// <summary>The best-scoring trait link match for one source tag.</summary>
public sealed record TraitLinkQueryMatch(
    Guid SourceTagId,
    string TraitKeyName,
    Guid TargetTagId,
    string? TargetName,
    bool IsDangling,
    int Score);

/// <summary>Evaluates the committed predicate against the complete cached trait-link index.</summary>
public static class TraitLinkQueryMatcher
{
    public static IReadOnlyList<TraitLinkQueryMatch> Match(
        LibraryManager library,
        TraitLinkIndex index,
        TraitLinkQueryFragment predicate)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(index);

        var matchingKeys = new List<(Guid KeyId, int Score)>();
        // A key qualifies if its own name or any enclosing folder name, the root included, matches
        // the fragment.
        CollectKeyScores(library.TraitRoot, predicate.KeyFragment, null, matchingKeys);

        var resolver = new LibraryDefinitionResolver(library);
        var bestBySource = new Dictionary<Guid, TraitLinkQueryMatch>();
        foreach (var (keyId, keyScore) in matchingKeys)
        foreach (var edge in index.EdgesForKey(keyId))
        {
            var targetTag = resolver.FindTag(TagId.FromGuid(edge.TargetTagId));
            var targetName = targetTag?.Name;
            int score;
            if (predicate.HasTarget)
            {
                // Targets this resolver cannot find have no name, so they cannot match a target
                // fragment and are skipped.
                if (targetName is null)
                    continue;
                var targetScore = NameFuzzyMatch.Score(targetName, predicate.TargetFragment);
                if (targetScore is null)
                    continue;
                // Scores add: a key score of 2 and a target score of 3 give 5.
                score = keyScore + targetScore.Value;
            }
            else
                score = keyScore;

            // Keeps the lowest score per source, and on a tie the first match found stays.
            // Example: an existing 4 is replaced by 3 but not by 4 or 5.
            if (!bestBySource.TryGetValue(edge.SourceTagId, out var existing) || existing.Score > score)
                bestBySource[edge.SourceTagId] = new TraitLinkQueryMatch(
                    edge.SourceTagId,
                    edge.TraitKeyName,
                    edge.TargetTagId,
                    targetName,
                    edge.IsDangling,
                    score);
        }

        return bestBySource.Values
            .OrderBy(match => match.Score)
            .ThenBy(match => match.SourceTagId)
            .ToList();
    }

    private static void CollectKeyScores(
        TraitKeyFolder folder,
        string keyFragment,
        int? inheritedFolderScore,
        List<(Guid KeyId, int Score)> results)
    {
        var folderScore = BetterOf(inheritedFolderScore, NameFuzzyMatch.Score(folder.Name, keyFragment));
        foreach (var item in folder.Items.Items)
        {
            if (item is TraitKey key)
            {
                var score = BetterOf(folderScore, NameFuzzyMatch.Score(key.Name, keyFragment));
                if (score is null)
                    continue;

                results.Add((key.Id.Value, score.Value));
                continue;
            }
            if (item is TraitKeyFolder childFolder)
                CollectKeyScores(childFolder, keyFragment, folderScore, results);
        }
    }

    private static int? BetterOf(int? left, int? right)
    {
        // With both present the smaller one wins, since lower is better. Otherwise whichever
        // exists is returned, or null when neither matched. Example: (3, null) gives 3, and (3, 1)
        // gives 1.
        if (left is not null && right is not null)
            return Math.Min(left.Value, right.Value);
        return left ?? right;
    }
}
