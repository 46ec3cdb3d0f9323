using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Shared.Picker;

/// <summary>
/// Anything with a name and a type name. Every entity in the viewer implements
/// this shape (DataObject, Command, Action, PageObject, Event, Animator, Path, Script).
/// </summary>
public interface IPickerEntity
{
    string Name { get; }
    string TypeName { get; }

    /// <summary>
    /// The display label — usually the same as <see cref="Name"/>, but overrideable per
    /// entity (e.g., message names use the raw key as a stable id and show the resolved
    /// localized text here). Picker rows bind to this so search + filter track what the
    /// user actually reads, not the underlying id.
    /// </summary>
    string Display { get; }

    /// <summary>
    /// Optional sidebar-folder position from an entity adapter, such as
    /// ["Document Content", "Content Tags"]. Null means fall back to
    /// <see cref="TypeName"/>.
    /// </summary>
    IReadOnlyList<string>? GroupPath => null;

    /// <summary>
    /// Optional icon for the picker's group headers. Returns the same DisplayName-or-
    /// Phosphor-name token the sidebar uses, so <c>PickerEntityDisplay.IconFor</c>
    /// resolves it via <c>Asset:</c> first and falls back to a Phosphor glyph lookup.
    /// Null keeps the header text-only.
    /// </summary>
    string? GroupIcon => null;

    /// <summary>
    /// Phosphor weight used when <see cref="GroupIcon"/> resolves through the glyph
    /// fallback path (no asset, or asset DisplayName didn't resolve to a glyph). Ignored
    /// by the asset path — brand SVGs carry their own fills. Defaults to <c>Regular</c>.
    /// </summary>
    PhosphorWeight GroupIconWeight => PhosphorWeight.Regular;

    /// <summary>
    /// Per-family tint for glyph group headers, as a hex string (e.g., <c>"#E8A33D"</c>).
    /// Ignored by the asset path (brand SVGs carry their own fills) and by
    /// <see cref="GroupIcon"/>-null headers. Null for families that aren't color-coded.
    /// </summary>
    string? GroupIconColorHex => null;

    ImageAsset? IconAsset => null;
    string? IconGlyph => null;
    PhosphorWeight IconWeight => PhosphorWeight.Regular;
    string? IconColorHex => null;

    /// <summary>
    /// True when this entity represents its group's header rather than an ordinary item.
    /// A top-level header entity becomes the section's header; a deeper one becomes the
    /// header of its folder instead of one of the folder's items.
    /// Default implementation returns false (most entities are not headers).
    /// </summary>
    bool IsGroupHeader => false;

    /// <summary>
    /// False for candidates that should appear in the picker but can't be selected
    /// (e.g., embedded inline assets which are read-only by design). Rendered with reduced
    /// opacity, no hover tint, and clicks fall through to the host as no-op.
    /// </summary>
    bool IsEnabled => true;
}

/// <summary>
/// Optional capability — picker entities that can be independently toggled (multi-select)
/// implement this. Single-select pickers never set this.
/// </summary>
public interface ICheckablePickerEntity : IPickerEntity
{
    bool IsChecked { get; set; }
    bool IsIndeterminate => false;
}

internal static class PickerGrouping
{
    private static readonly HashSet<string> PriorityStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "and", "are", "as", "at", "be", "by", "for", "from", "in",
        "is", "it", "of", "on", "or", "that", "the", "this", "to", "was", "were", "with"
    };
    private const double MinimumPriorityMatchRatio = 0.5;
    public const string FolderPathSeparator = " / ";

    /// <summary>
    /// Items that don't implement IPickerEntity are silently skipped, and a null source gives no
    /// groups. A candidate matches the search on name, display label, type name or any group-path
    /// part. The Suggested group draws from the same filtered candidates, so its entities also
    /// appear again in their normal groups.
    /// </summary>
    public static List<PickerGroup> Build(IEnumerable? itemsSource, string? searchText, Func<IPickerEntity, bool>? excludeEntity, string? priorityText = null, string? priorityHeader = null, bool preserveOrder = false)
    {
        var groups = new List<PickerGroup>();
        if (itemsSource == null) return groups;

        var query = (searchText ?? string.Empty).Trim();

        var candidates = itemsSource
            .OfType<IPickerEntity>()
            .Where(c => excludeEntity?.Invoke(c) != true)
            .Where(c => query.Length == 0
                     || c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                     || c.Display.Contains(query, StringComparison.OrdinalIgnoreCase)
                     || c.TypeName.Contains(query, StringComparison.OrdinalIgnoreCase)
                     || (c.GroupPath?.Any(part => part.Contains(query, StringComparison.OrdinalIgnoreCase)) ?? false))
            .ToList();

        // Opt-in priority section: a focused host can bump the text it cares about to the
        // top of the results, ahead of the type buckets. Names are split into words; words
        // too generic to distinguish a match are ignored before requiring the matching
        // meaningful words to cover at least half of their characters in the running text.
        var priority = (priorityText ?? string.Empty).Trim();
        if (priority.Length > 0)
        {
            // Suggestions are ordered by where their earliest matched word sits in the priority
            // text, then by name. An Index of int.MaxValue marks a candidate that did not match.
            var suggested = candidates
                .Select(c => (Candidate: c, Match: FindPriorityMatch(c.Name, priority)))
                .Where(x => x.Match.Index < int.MaxValue)
                .OrderBy(x => x.Match.Index)
                .ThenBy(x => x.Candidate.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(x => x.Candidate)
                .ToList();
            if (suggested.Count > 0)
                groups.Add(new PickerGroup(priorityHeader ?? "Suggested", suggested));
        }

        // The sectioned tree is used only when every candidate has a group path. A single
        // candidate without one drops the whole list back to flat type buckets.
        if (preserveOrder && candidates.All(entity => entity.GroupPath is { Count: > 0 }))
        {
            foreach (var sectionBucket in candidates.GroupBy(entity => entity.GroupPath![0]))
                groups.Add(BuildSection(sectionBucket.Key, sectionBucket.ToList(), sectionBucket.First().GroupIcon));
            return groups;
        }

        var buckets = candidates.GroupBy(c => c.TypeName);
        // With preserveOrder, buckets keep the order in which each type name first appears.
        // Otherwise they are sorted by type name in the current culture.
        if (!preserveOrder) buckets = buckets.OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase);

        foreach (var bucket in buckets)
        {
            // preserveOrder: keep the caller's ordering instead of alphabetizing.
            var entities = preserveOrder
                ? bucket.ToList()
                : bucket.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // The first entity in a bucket supplies the header icon, weight and tint for the whole
            // bucket.
            var headerEntity = entities.FirstOrDefault();
            groups.Add(new PickerGroup(bucket.Key, entities)
            {
                Icon = headerEntity?.GroupIcon,
                IconWeight = headerEntity?.GroupIconWeight ?? PhosphorWeight.Regular,
                IconColorHex = headerEntity?.GroupIconColorHex
            });
        }
        return groups;
    }

    // Named sections: nested group paths become folders, header stubs become section or
    // folder headers, and top-level items stay loose in the section.
    private static PickerGroup BuildSection(string name, IReadOnlyList<IPickerEntity> entities, string? icon)
    {
        // Top-level means a group path of exactly one part, so the entity sits directly in the
        // section. Only the first such header stub becomes the section header.
        var sectionStub = entities.FirstOrDefault(entity => entity.IsGroupHeader && IsTopLevelHeader(entity));
        var looseItems = entities.Where(entity => !entity.IsGroupHeader && IsTopLevelHeader(entity)).ToList();
        var folderNodes = new Dictionary<string, FolderNode>(StringComparer.Ordinal);
        for (var index = 0; index < entities.Count; index++)
        {
            var entity = entities[index];
            if (IsTopLevelHeader(entity)) continue;
            // Segment 0 is the section name, so folder paths start at segment 1. For ["Doc",
            // "Tags", "Red"] this creates folders "Tags" and "Tags/Red".
            var remainingPath = entity.GroupPath!.Skip(1).ToArray();
            for (var depth = 1; depth <= remainingPath.Length; depth++)
            {
                var path = remainingPath[..depth];
                var key = PathKey(path);
                if (!folderNodes.TryGetValue(key, out var folder))
                {
                    // A folder's position is the source index of the first entity that passes
                    // through it at any depth.
                    folder = new FolderNode(path, index);
                    folderNodes.Add(key, folder);
                }
                if (depth == remainingPath.Length)
                {
                    // Only explicit header stubs suppress the containing folder row.
                    // Leaf children named like their parent folder remain ordinary items.
                    if (entity.IsGroupHeader) folder.HeaderEntity = entity;
                    else
                    {
                        folder.Items.Add(entity);
                        folder.ItemIndexes[entity] = index;
                    }
                }
            }
        }

        var topLevelFolders = folderNodes.Values
            .Where(folder => folder.Path.Count == 1)
            .OrderBy(folder => folder.FirstSourceIndex)
            .Select(folder => BuildFolder(folder, folderNodes, PathKey, path => path[^1]))
            .ToList();
        // Children keep source order. Each top-level folder is placed once, where its first
        // descendant appears. Looseitems and top-level folders are also passed to the group
        // separately.
        var children = new List<object>();
        foreach (var entity in entities)
        {
            if (IsTopLevelHeader(entity))
            {
                if (!entity.IsGroupHeader) children.Add(entity);
                continue;
            }
            var first = entity.GroupPath![1];
            var folder = topLevelFolders.FirstOrDefault(candidate =>
                string.Equals(candidate.TypeName, first, StringComparison.Ordinal));
            if (folder != null && !children.Contains(folder)) children.Add(folder);
        }
        var sectionGroup = new PickerGroup(name, looseItems, topLevelFolders)
        {
            IsSection = true,
            Icon = icon,
            HeaderEntity = sectionStub,
            Children = children
        };
        return sectionGroup;
    }

    /// <summary>
    /// Assumes every child folder was keyed with the same pathKey used for lookup. A missing key in
    /// the ordering would throw.
    /// </summary>
    private static PickerGroup BuildFolder(FolderNode folder, IReadOnlyDictionary<string, FolderNode> folderNodes, Func<IEnumerable<string>, string> pathKey, Func<IReadOnlyList<string>, string> groupName)
    {
        // Subfolders interleave with the immediate items that define their order.
        var childFolders = folderNodes.Values
            .Where(candidate => candidate.Path.Count == folder.Path.Count + 1 &&
                                candidate.Path.Take(folder.Path.Count).SequenceEqual(folder.Path))
            .OrderBy(candidate => candidate.FirstSourceIndex)
            .Select(candidate => BuildFolder(candidate, folderNodes, pathKey, groupName))
            .ToList();
        var children = new List<object>();
        children.AddRange(folder.Items);
        children.AddRange(childFolders);
        // Items sort by their source index and subfolders by their first index, so the source
        // order is rebuilt across both kinds of child.
        children = children.OrderBy(child =>
        {
            if (child is IPickerEntity entity) return folder.ItemIndexes[entity];
            if (child is PickerGroup item) return folderNodes[pathKey(folder.Path.Concat(new[] { item.TypeName }))].FirstSourceIndex;
            return int.MaxValue;
        }).ToList();
        return new PickerGroup(groupName(folder.Path), folder.Items, childFolders)
        {
            Children = children,
            HeaderEntity = folder.HeaderEntity
        };
    }

    private static (int Index, double Ratio) FindPriorityMatch(string name, string text)
    {
        // Prefer exact phrase hits. For richer source names, match enough meaningful
        // source words that the selected text appears to reference the same target.
        var exactIndex = IndexOfWholeWord(text, name);
        // A whole-word hit of the full name wins at ratio 1, even if the name is made only of stop
        // words.
        if (exactIndex >= 0) return (exactIndex, 1);

        var words = name.Split(new[] { ' ', '\t', '\r', '\n', '-', '_', '/', '\\', ',', '.', ':', ';', '!', '?', '(', ')' },
                StringSplitOptions.RemoveEmptyEntries)
            .Where(IsMeaningfulPriorityWord)
            .ToArray();
        // A name with no meaningful words (all shorter than three characters or stop words) can
        // never be suggested except by the exact-phrase hit above.
        if (words.Length == 0) return (int.MaxValue, 0);

        var matchedCharacters = 0;
        var totalCharacters = words.Sum(word => word.Length);
        var firstIndex = int.MaxValue;
        foreach (var word in words)
        {
            var index = IndexOfWholeWord(text, word);
            if (index < 0) continue;
            matchedCharacters += word.Length;
            if (index < firstIndex) firstIndex = index;
        }

        var ratio = totalCharacters == 0 ? 0 : (double)matchedCharacters / totalCharacters;
        // Matching is weighted by characters, not word count. For "Main Title Card", matching
        // "Title" and "Card" covers 9 of 13 characters, about 0.69, which passes. Matching only
        // "Main" covers 4 of 13, about 0.31, which fails.
        return ratio >= MinimumPriorityMatchRatio
            ? (firstIndex, ratio)
            : (int.MaxValue, ratio);
    }

    private static bool IsMeaningfulPriorityWord(string word) =>
        word.Length >= 3 && !PriorityStopWords.Contains(word);

    private static int IndexOfWholeWord(string text, string value)
    {
        var searchFrom = 0;
        // An empty value matches at 0 when the text is non-empty, but callers never pass one:
        // names reaching here are non-empty words.
        while (searchFrom < text.Length)
        {
            var index = text.IndexOf(value, searchFrom, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return -1;

            // A boundary is any char that is not a letter or digit, so "cat" matches in "cat-like"
            // but not in "concatenate".
            var startsWord = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
            var endIndex = index + value.Length;
            var endsWord = endIndex >= text.Length || !char.IsLetterOrDigit(text[endIndex]);
            if (startsWord && endsWord)
                return index;

            // Resumes after the rejected hit, so overlapping occurrences inside it are not tried.
            searchFrom = index + value.Length;
        }
        return -1;
    }
    internal static bool IsTopLevelHeader(IPickerEntity entity) => entity.GroupPath is { Count: <= 1 };
    /// <summary>
    /// The unit separator U+001F keeps the key from colliding with folder names that contain the
    /// visible " / " separator.
    /// </summary>
    internal static string PathKey(IEnumerable<string> path) => string.Join('\u001F', path);
    internal static string PathName(IReadOnlyList<string> path) => path[^1];
    internal static bool StubAtAnyDepth(IPickerEntity entity) => entity.IsGroupHeader;

    /// <summary>
    /// Mutable bucket used while assembling the nested picker tree for one section.
    /// Keeps leaf candidates separate from immediate child folders, while preserving the
    /// first source index so sibling groups and child folders can interleave naturally.
    /// </summary>
    private sealed class FolderNode
    {
        public FolderNode(IReadOnlyList<string> path, int firstSourceIndex)
        {
            Path = path;
            FirstSourceIndex = firstSourceIndex;
            Items = new List<IPickerEntity>();
            ItemIndexes = new Dictionary<IPickerEntity, int>();
        }

        public IReadOnlyList<string> Path { get; }
        public int FirstSourceIndex { get; }
        public IPickerEntity? HeaderEntity { get; set; }
        public List<IPickerEntity> Items { get; }
        public Dictionary<IPickerEntity, int> ItemIndexes { get; }
    }
}
