/*
 * Builds the Beta Reading comment tree by walking the manuscript's folders and scenes and hanging
 * pre-grouped comment groups and question cards on the nodes they target. Anything that matched no
 * node falls to the root. It also builds comment rows whose triage commands go through
 * ExecuteHistoryCommand, then rebuild the summary and request a flush. The group summary of
 * favorite places, consensus hotspots and strong and weak scenes depends on shared state:
 * _includeCutScenes, _hiddenReaders, _resultsSelectedGroupIds and _selectedStoryRouteId. Changing
 * any of these needs RebuildSummary to refresh what the view shows.
 */
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Commands.AppDomain.BetaReading;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// The Beta Reading section: triage the many comments and ratings readers
/// left in feedback sheets against the scene they were left on.
/// </summary>
public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    /// Folders and scenes in manuscript order, with comment groups and
    /// questions attached where they were placed. Scenes with neither are
    /// left out, and whatever matched no node sits at the root.
    private BetaCommentNodeVm BuildCommentStructure(
        ILookup<BetaCommentGroupKey, BetaCommentGroupVm> placed,
        IReadOnlyDictionary<Guid, IReadOnlyList<BetaQuestionCardVm>> questionsByTarget)
    {
        // These sets record which group keys and question targets were attached during the walk,
        // so the leftover passes at the end can tell what still needs a home at the root.
        var consumed = new HashSet<BetaCommentGroupKey>();
        var consumedQuestions = new HashSet<Guid>();
        // The list works as a stack of builders from the root down to the current folder, and a
        // folder's index equals its visit depth. For example, the root sits at index 0 and a
        // folder of depth 1 at index 1.
        var stack = new List<CommentNodeBuilder>();
        CommentNodeBuilder root = null;

        foreach (var visit in SceneTreeTraversal.Traverse(_project.LibraryManager.StoryScenePosition, folderScope: null))
        {
            // A folder at depth d first trims the stack to d entries, so only its ancestors
            // remain. It then pushes itself and lands at index d.
            if (visit.IsFolder)
            {
                // Returning from a subtree: keep only this folder's ancestors.
                while (stack.Count > visit.Depth)
                    stack.RemoveAt(stack.Count - 1);

                // The parentless visit becomes the root and takes RootNodeKey and the leftover
                // title, so the manuscript root and the leftover bucket are one node.
                bool isRoot = visit.Parent is null;
                // PositionText joins every path element except the last with " · ". For example, a
                // path of Book, Part 1, Chapter 3 gives "Book · Part 1".
                var folderBuilder = new CommentNodeBuilder(
                            NodeKey: isRoot ? RootNodeKey : $"node:folder:{visit.Folder.Id.Value:D}",
                            Title: isRoot ? RootLeftoverTitle : visit.Folder.Name,
                            PositionText: isRoot
                                ? string.Empty
                                : string.Join(" · ",
                                    visit.Path.Take(visit.Path.Count - 1)),
                            null,
                            isRoot ? BetaCommentNodeKind.Root : BetaCommentNodeKind.Folder,
                            isRoot ? string.Empty : LevelWordFor(visit.Folder.Id.Value),
                            null,
                            null);
                // A non-root folder that arrives with an empty stack is pushed but added to no
                // parent, so neither it nor its subtree reaches the root.
                if (isRoot)
                    root = folderBuilder;
                else if (stack.Count > 0)
                    stack[stack.Count - 1].Children.Add(folderBuilder);
                stack.Add(folderBuilder);

                // Folder targets use IsFolderTarget true, so a folder's groups are looked up under
                // a different key than a scene's groups with the same Guid.
                AttachGroups(
                    folderBuilder,
                    new BetaCommentGroupKey(visit.Folder.Id.Value, IsFolderTarget: true),
                    placed,
                    consumed);
                AttachQuestions(
                    folderBuilder,
                    visit.Folder.Id.Value,
                    questionsByTarget,
                    consumedQuestions);
                continue;
            }

            // Visits that are neither folders nor carry a scene are skipped.
            if (visit.Scene is not { } scene)
                continue;

            // A scene hangs off the folder it sits in; only scenes with
            // comments or questions become leaves.
            while (stack.Count > visit.Depth + 1)
                stack.RemoveAt(stack.Count - 1);
            // A scene seen before any folder has no parent and is dropped here. Its groups stay
            // unconsumed and end up at the root.
            if (stack.Count == 0)
                continue;

            var key = new BetaCommentGroupKey(scene.Id.Value, IsFolderTarget: false);
            // Scenes with no groups and no questions are skipped, so the tree holds no empty
            // leaves.
            if (!placed.Contains(key) && !questionsByTarget.ContainsKey(scene.Id.Value))
                continue;

            var sceneBuilder = new CommentNodeBuilder(
                NodeKey: $"node:scene:{scene.Id.Value:D}",
                Title: scene.Title,
                PositionText: string.Empty,
                OpenCommand: ScenePeekCommand(scene.Id.Value),
                Kind: BetaCommentNodeKind.Scene,
                LevelName: "");

            AttachGroups(sceneBuilder, key, placed, consumed);
            AttachQuestions(
                sceneBuilder,
                scene.Id.Value,
                questionsByTarget,
                consumedQuestions);

            // After trimming to Depth + 1 entries, the top of the stack is the folder at index
            // visit.Depth. For example, a scene with Depth 1 goes under the depth-1 folder.
            stack[stack.Count - 1].Children.Add(sceneBuilder);
        }

        // No tree at all: everything is a leftover at the root.
        root ??= new CommentNodeBuilder(RootNodeKey, RootLeftoverTitle, string.Empty, OpenCommand: null, BetaCommentNodeKind.Root, LevelName: "");

        // Whatever is still left is not in the manuscript now, e.g. a sheet
        // from before a restructure. It sits at the root rather than vanishing.
        foreach (var group in placed.SelectMany(entry => entry).Where(group => !consumed.Contains(group.Key)))
            root.Groups.Add(group);
        // Question lists whose target was never attached are appended to the root in the
        // dictionary's enumeration order.
        foreach (var (targetId, cards) in questionsByTarget.Where(pair => !consumedQuestions.Contains(pair.Key)))
            root.Questions.AddRange(cards);

        // The fallback guarantees callers a non-null root node even when Build returns null.
        return root.Build() ?? new(RootNodeKey, RootLeftoverTitle, string.Empty,
            Array.Empty<BetaCommentNodeVm>(), Array.Empty<BetaCommentGroupVm>(),
            BetaCommentNodeKind.Root, null, null, "", null, null);
    }

    private static void AttachGroups(
        CommentNodeBuilder builder,
        BetaCommentGroupKey key,
        ILookup<BetaCommentGroupKey, BetaCommentGroupVm> placed,
        HashSet<BetaCommentGroupKey> consumed)
    {
        // A key with no entries leaves the builder untouched and is not marked consumed.
        if (!placed.Contains(key))
            return;

        builder.Groups.AddRange(placed[key]);
        // Marking the key consumed keeps these groups out of the root leftovers.
        consumed.Add(key);
    }

    private static void AttachQuestions(
        CommentNodeBuilder builder,
        Guid targetId,
        IReadOnlyDictionary<Guid, IReadOnlyList<BetaQuestionCardVm>> questionsByTarget,
        HashSet<Guid> consumed)
    {
        // A target with no questions leaves the builder and the consumed set unchanged.
        if (!questionsByTarget.TryGetValue(targetId, out var cards))
            return;

        builder.Questions.AddRange(cards);
        consumed.Add(targetId);
    }

    private BetaCommentVm BuildCommentRow(
        BetaFeedbackEntry entry,
        string context,
        Guid? contextSceneId,
        IReadOnlyDictionary<string, IBrush> brushes)
    {
        // The disposition command and the note command both capture this key, so edits made from
        // the row change this comment's triage.
        var key = BetaFeedbackDispositionKey.ForComment(entry);
        var triage = _project.BetaFeedback.DispositionFor(key);
        return new BetaCommentVm(
            ReaderName: entry.ReaderName,
            Context: context,
            Comment: entry.Comment,
            SwatchBrush: BrushFor(brushes, entry.ReaderName),
            Disposition: triage,
            SetDispositionCommand: BuildSetDispositionCommand(key),
            ContextOpenCommand: ScenePeekCommand(contextSceneId),
            DispositionNote: _project.BetaFeedback.NoteFor(key),
            SetDispositionNoteCommand: BuildSetDispositionNoteCommand(key));
    }

    /// <summary>
    /// A null scene id yields a null command, so a row with no scene context offers no open action.
    /// </summary>
    private ICommand ScenePeekCommand(Guid? sceneId)
        => sceneId is { } id ? BuildLiveScenePeekCommand(id, null) : null;

    /// <summary>
    /// A reader with no assigned brush gets the theme's unresolved fallback brush.
    /// </summary>
    private static IBrush BrushFor(IReadOnlyDictionary<string, IBrush> brushes, string readerName)
        => brushes.TryGetValue(readerName, out var brush) ? brush : ThemeBrushFallbacks.Unresolved;

    private static double? Average(IEnumerable<BetaFeedbackEntry> entries, Guid metricKeyId)
    {
        // Scores for the metric are pooled across all entries. For example, entries scoring 3 and
        // 4 average to 3.5.
        var values = entries.SelectMany(entry => entry.MetricScores)
            .Where(score => score.MetricKeyId == metricKeyId)
            .Select(score => score.Value)
            .ToList();

        // Null rather than zero when nothing was scored, so Format can show NoScoreText instead of
        // a misleading 0.0.
        return values.Count == 0 ? null : values.Average();
    }

    /// <summary>
    /// Uses one decimal in the current culture, so 3.5 may render as "3,5" depending on the user's
    /// locale.
    /// </summary>
    private static string Format(double? value)
        => value is { } number
            ? number.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)
            : NoScoreText;

    protected override string GetOwnSectionName() => "BetaReading";

    private static string FormatTargetLabel(BetaFeedbackTargetDescriptor descriptor) =>
        BetaTargetLabel.Full(descriptor);

    private BetaTargetResultVm CreateTargetResult(BetaFeedbackTargetDescriptor descriptor)
    {
        // Unavailable targets, and targets in another workspace, get a result with no commands.
        if (!descriptor.IsAvailable || descriptor.WorkspaceId != _project.ActiveWorkspaceId)
        {
            return new BetaTargetResultVm(descriptor, OpenCommand: null, OpenInLibraryCommand: null);
        }

        if (descriptor.TargetKind == BetaFeedbackTargetKind.Scene)
        {
            // The peek is scoped to the currently selected result groups.
            var peek = BuildLiveScenePeekCommand(
                descriptor.TargetId,
                _resultsSelectedGroupIds);

            // Left null when no edit session was wired.
            IRelayCommand editCommand = _editSession is null
                ? null
                : new RelayCommand(() =>
                {
                    // The scene is opened in the edit session before the library is asked to show
                    // it.
                    _editSession.Open(new SceneId(descriptor.TargetId));
                    _editSession.RequestOpenInLibrary();
                });

            return new BetaTargetResultVm(descriptor, peek, editCommand);
        }

        // Only scene targets get commands; any other kind is display-only.
        return new BetaTargetResultVm(descriptor, OpenCommand: null, OpenInLibraryCommand: null);
    }

    /// <summary>
    /// TriageFor is read inside the lambda, so the disposition is applied to the triage as it
    /// stands when the command runs, not when the row was built.
    /// </summary>
    private ICommand BuildSetDispositionCommand(BetaFeedbackDispositionKey key) =>
        new RelayCommand<BetaFeedbackDisposition>(disposition =>
            SetTriage(key, _project.BetaFeedback.TriageFor(key).With(disposition)));

    private ICommand BuildSetDispositionNoteCommand(BetaFeedbackDispositionKey key) =>
        new RelayCommand<string>(note =>
        {
            // Only the note changes; the rest of the triage stays as it is.
            var current = _project.BetaFeedback.TriageFor(key);
            // A null note is stored as an empty string.
            SetTriage(key, current.WithNote(note ?? string.Empty));
        });

    private void SetTriage(BetaFeedbackDispositionKey key, BetaFeedbackTriage triage)
    {
        // If the history command reports failure, the summary is not rebuilt and no flush is
        // requested.
        if (!ExecuteHistoryCommand(new SetBetaFeedbackDispositionCommand(() => _project.BetaFeedback, key, triage)).Success)
        {
            return;
        }

        // The summary is rebuilt before the flush request, since triage changes can alter what it
        // shows.
        RebuildSummary();
        _requestFlush();
    }

    private void NotifyDetailShapeChanged()
    {
        // Both flags derive from the same two inputs, so both are raised together.
        OnPropertyChanged(nameof(IsShowingGroupDetail));
        OnPropertyChanged(nameof(IsShowingFileDetail));
    }

    /// Mutually exclusive with IsShowingFileDetail, which means a single
    /// imported sheet.
    public bool IsShowingGroupDetail => IsShowingRailDetail && SelectedImportedSheet is null;

    public bool IsShowingFileDetail => IsShowingRailDetail && SelectedImportedSheet is not null;

    /// Null when the scoped groups have neither feedback nor favorite places.
    public BetaGroupSummaryVm GroupSummary { get; private set; }

    public bool HasGroupSummary => GroupSummary is not null;

    private void ApplyIncludeCutScenes(bool includeCutScenes)
    {
        // An unchanged value returns early, which avoids a needless summary rebuild.
        if (_includeCutScenes == includeCutScenes)
        {
            return;
        }

        _includeCutScenes = includeCutScenes;
        RebuildSummary();
    }

    private void RebuildGroupSummary(
        IReadOnlyList<FeedbackBucket> buckets,
        IReadOnlyList<string> scopedReaders)
    {
        // The property is assigned before the notifications fire, so listeners read the new
        // summary.
        GroupSummary = BuildGroupSummary(buckets, scopedReaders);
        OnPropertyChanged(nameof(GroupSummary));
        OnPropertyChanged(nameof(HasGroupSummary));
        NotifyDetailShapeChanged();
    }

    private BetaGroupSummaryVm BuildGroupSummary(
        IReadOnlyList<FeedbackBucket> buckets,
        IReadOnlyList<string> scopedReaders)
    {
        var favoritePlaces = BuildFavoritePlaces(_resultsSelectedGroupIds);
        // No buckets and no favorite places produce a null summary, which makes HasGroupSummary
        // false.
        if (buckets.Count == 0 && favoritePlaces.Count == 0)
        {
            return null;
        }

        // Targets no longer in the manuscript count only when cut scenes
        // are included.
        var availableBuckets = buckets
            .Where(bucket => _includeCutScenes || bucket.Target.IsAvailable)
            .ToList();

        // Consensus is about people reading the same draft together, so it
        // needs at least two visible readers.
        var visibleReaderCount = scopedReaders
            .Count(reader => !_hiddenReaders.Contains(reader));

        // Below the reader minimum, consensus is an empty list with zero metrics used. Consensus
        // is computed only over the buckets that passed the cut-scene filter.
        var (consensus, metricsUsed) = visibleReaderCount >= ConsensusMinimumReaders
            ? BuildConsensusHotspots(availableBuckets, _resultsSelectedGroupIds)
            : ([], 0);

        var standings = BuildSceneStandings(availableBuckets, _resultsSelectedGroupIds);
        // Each side takes at most half the standings, capped. For example, 7 standings with a cap
        // of 5 give min(5, 3) = 3. Strong takes the first 3, weak takes the last 3 reversed, and
        // the middle row appears on neither side, so the two lists never overlap.
        var perSideCount = Math.Min(BetaGroupSummaryVm.StandingRowCap, standings.Count / 2);

        return new BetaGroupSummaryVm(
            consensus,
            ConsensusPlacementNote(consensus, metricsUsed),
            strongPlaces: standings.Take(perSideCount).ToList(),
            weakPlaces: standings.Skip(standings.Count - perSideCount).Reverse().ToList(),
            favoritePlaces: favoritePlaces,
            includeCutScenes: _includeCutScenes,
            onIncludeCutScenesChanged: ApplyIncludeCutScenes,
            scopeText: BuildGroupSummaryScopeText(buckets, visibleReaderCount));
    }

    private IReadOnlyList<BetaFavoritePlaceVm> BuildFavoritePlaces(
        IReadOnlySet<Guid> feedbackGroupIds)
    {
        // Favorites are kept only for the selected route, if one is set, and pass the cut-scene
        // filter. They are then grouped per target id and kind, and each group's reader count is
        // its distinct non-blank names compared case-insensitively. For example, "Ana", "ana" and
        // a blank name count as 1. Ties on reader count fall back to target id for a stable order.
        return FavoritesForGroups(feedbackGroupIds)
            .Where(favorite =>
                _selectedStoryRouteId is not { } routeId || favorite.StoryRouteId == routeId)
            .Where(favorite => _includeCutScenes || FavoriteTargetIsAvailable(favorite))
            .GroupBy(favorite => (favorite.TargetId, favorite.TargetKind))
            .Select(group =>
            {
                // The first favorite in each group stands for the shared target.
                var target = CreateFavoriteTargetResult(group.First());
                var readerCount = group
                    .Select(favorite => favorite.ReaderName)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();
                return new BetaFavoritePlaceVm(target, readerCount);
            })
            .OrderByDescending(row => row.ReaderCount)
            .ThenBy(row => row.Target.Descriptor.TargetId)
            .ToList();
    }

    private IEnumerable<BetaFeedbackReaderFavorite> FavoritesForGroups(
        IReadOnlySet<Guid> feedbackGroupIds,
        bool includeHiddenReaders = false)
    {
        // By default, favorites left by hidden readers are excluded.
        return _project.BetaFeedback.Receipts
            .Where(receipt => feedbackGroupIds.Contains(receipt.FeedbackGroupId))
            .SelectMany(receipt => receipt.Favorites)
            .Where(favorite =>
                includeHiddenReaders || !_hiddenReaders.Contains(favorite.ReaderName))
            .Where(IsFavoriteVisibleToActiveBook);
    }

    /// <summary>
    /// Hidden readers are not filtered here, so any receipt with a favorite visible to the active
    /// book counts.
    /// </summary>
    private IReadOnlySet<Guid> ActiveFavoriteGroupIds()
    {
        return _project.BetaFeedback.Receipts
            .Where(receipt => receipt.Favorites.Any(IsFavoriteVisibleToActiveBook))
            .Select(receipt => receipt.FeedbackGroupId)
            .ToHashSet();
    }

    /// <summary>
    /// A favorite with an empty workspace id counts only if its target is found in the active
    /// workspace's catalog.
    /// </summary>
    private bool IsFavoriteVisibleToActiveBook(BetaFeedbackReaderFavorite favorite) =>
        favorite.WorkspaceId == _project.ActiveWorkspaceId
        || (favorite.WorkspaceId == Guid.Empty
            && _targetCatalog.Find(
                _project.ActiveWorkspaceId,
                favorite.TargetId,
                favorite.TargetKind) is not null);

    private bool FavoriteTargetIsAvailable(BetaFeedbackReaderFavorite favorite) =>
        _targetCatalog.Find(
            _project.ActiveWorkspaceId,
            favorite.TargetId,
            favorite.TargetKind) is not null;

    private BetaTargetResultVm CreateFavoriteTargetResult(BetaFeedbackReaderFavorite favorite)
    {
        // A target found in the catalog goes through CreateTargetResult, so it gets the same
        // commands as any other target.
        var target = _targetCatalog.Find(
            _project.ActiveWorkspaceId,
            favorite.TargetId,
            favorite.TargetKind);

        if (target is not null)
        {
            return CreateTargetResult(target);
        }

        // The route name is the favorite's own workspace name, or the active workspace's name when
        // no workspace matches.
        var routeName = _project.Workspaces
            .FirstOrDefault(workspace => workspace.Id == favorite.WorkspaceId)
            ?.Name ?? _project.ActiveWorkspace.Name;

        // A target not in the catalog is rebuilt from the data imported with the favorite and
        // marked unavailable, with no commands. Blank titles and level names get defaults, and at
        // least one covered scene is recorded.
        return new BetaTargetResultVm(
            new BetaFeedbackTargetDescriptor(
                WorkspaceId: favorite.WorkspaceId == Guid.Empty
                    ? _project.ActiveWorkspaceId
                    : favorite.WorkspaceId,
                WorkspaceName: routeName,
                TargetId: favorite.TargetId,
                TargetKind: favorite.TargetKind,
                LevelName: string.IsNullOrWhiteSpace(favorite.ImportedLevelName)
                    ? "Place" : favorite.ImportedLevelName,
                StoryPath: favorite.ImportedStoryPath,
                Title: string.IsNullOrWhiteSpace(favorite.ImportedTitle)
                    ? "Favorite place" : favorite.ImportedTitle,
                CoveredSceneCount: Math.Max(1, favorite.ImportedCoveredSceneCount),
                IsAvailable: false,
                CurrentSceneIds: []),
            OpenCommand: null,
            OpenInLibraryCommand: null);
    }
}
