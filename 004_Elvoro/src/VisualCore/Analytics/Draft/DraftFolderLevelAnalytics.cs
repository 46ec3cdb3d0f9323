/*
 * Immutable records for a draft folder's depth, name and descendant scenes, and per-depth word
 * averages with folder counts.
 */
using System.Collections.Immutable;
using Elvoro.VisualCore.Analytics.Explore;

namespace Elvoro.VisualCore.Analytics.Draft;

public sealed record DraftFolderFacts(
    int Depth,
    string Name,
    ImmutableArray<Guid> DescendantSceneIds);

public sealed record DraftFolderLevelStatistic(
    int Depth,
    string LevelName,
    double AvgWordsPerFolder,
    int FolderCount);
