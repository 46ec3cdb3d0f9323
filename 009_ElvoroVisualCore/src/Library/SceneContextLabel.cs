/*
 * Groups entries into a tree of headings taken from their ancestor name paths, and checks titles
 * for clashes. BuildTree walks each path from the root, reusing a sibling whose trimmed name
 * matches ignoring case or appending a new one, then records the entry's index on the deepest
 * node. Entries with no non-blank names go to a trailing "Other" bucket. The tree is built
 * mutable, then copied into SceneContextNode records by Freeze.
 */
using System.Collections.Generic;

namespace Elvoro.VisualCore.Library;

public static class SceneContextLabel
{
    private const string OtherHeading = "Other";

    /// <summary>
    /// Blank titles are ignored and the rest compared trimmed and case-insensitively, so " Intro"
    /// and "intro" count as duplicates.
    /// </summary>
    public static bool HasDuplicateTitles(IEnumerable<string> titles)
    {
        ArgumentNullException.ThrowIfNull(titles);

        return titles
            .Where(title => !string.IsNullOrWhiteSpace(title))
            .Select(title => title.Trim())
            .GroupBy(title => title, StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Skip(1).Any());
    }

    public static IReadOnlyList<SceneContextNode> BuildTree(
        IReadOnlyList<IReadOnlyList<string>> authoredAncestorPaths)
    {
        ArgumentNullException.ThrowIfNull(authoredAncestorPaths);

        var roots = new List<MutableNode>();
        var unfiled = new List<int>();

        for (int entryIndex = 0; entryIndex < authoredAncestorPaths.Count; entryIndex++)
        {
            List<string> path = (authoredAncestorPaths[entryIndex] ?? throw new ArgumentException(
                    "Ancestor paths cannot contain null entries.",
                    nameof(authoredAncestorPaths)))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .ToList();
            if (path.Count == 0)
            {
                unfiled.Add(entryIndex);
                continue;
            }

            List<MutableNode> siblings = roots;
            // Always reassigned below, since an empty path has already gone to the unfiled list.
            MutableNode current = null!;
            foreach (string name in path)
            {
                // A node keeps the casing of the first path that created it: for paths ["Act
                // 1","Scene"] then ["act 1"], entry 1 lands on the existing "Act 1" root and entry
                // 0 on its child.
                current = siblings.FirstOrDefault(
                    candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))!;
                if (current is null)
                {
                    current = new MutableNode(name);
                    siblings.Add(current);
                }
                siblings = current.Children;
            }

            current.EntryIndexes.Add(entryIndex);
        }

        var result = roots.Select(Freeze).ToList();
        // The bucket comes after all named roots and is not merged with a real root that is also
        // named Other.
        if (unfiled.Count > 0)
        {
            result.Add(
                new SceneContextNode(
                    OtherHeading,
                    unfiled,
                    [],
                    IsUnfiledBucket: true));
        }

        return result;
    }

    private static SceneContextNode Freeze(MutableNode node) =>
        new(
            node.Name,
            node.EntryIndexes,
            node.Children.Select(Freeze).ToList());

    private sealed class MutableNode
    {
        public MutableNode(string name)
        {
            Name = name;
            EntryIndexes = [];
            Children = [];
        }

        public string Name { get; }

        public List<int> EntryIndexes { get; }

        public List<MutableNode> Children { get; }
    }
}
