/*
 * Immutable tree node: heading, entry indexes filed under it, child headings.
 */
using System.Collections.Generic;

namespace Elvoro.VisualCore.Library;

public sealed record SceneContextNode(
    string Name,
    IReadOnlyList<int> EntryIndexes,
    IReadOnlyList<SceneContextNode> Children,
    bool IsUnfiledBucket = false);
