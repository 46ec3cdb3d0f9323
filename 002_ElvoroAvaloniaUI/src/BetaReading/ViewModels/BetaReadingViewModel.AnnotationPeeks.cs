/*
 * Turns scoped beta-reader feedback into per-scene annotation rows, per-reader counts and peek
 * commands. Each row built by BuildAnnotationRowsByScene carries disposition and note commands
 * keyed by its annotation id, plus a peek command when there is something to show. When a peek
 * command runs, it builds a BetaSnapshotPeekVm from the catalog descriptor, a received snapshot of
 * the scene and the live scene text. It then assigns that to SnapshotPeek and raises change
 * notifications. Scope comes either from an explicit set of feedback group ids or, when that set
 * is null, from the selected feedback group.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Persistence.ViewerArtifact;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    /// <summary>
    /// Collects non-blank answers from receipts in the given groups and drops hidden readers unless
    /// includeHidden is set. Answers with an empty TargetId are general answers and bypass both the
    /// route filter and the active-book check. A targeted answer passes the route filter when
    /// storyRouteId is null or equals its route. For example, with storyRouteId A, a targeted
    /// answer on route B is dropped and an untargeted one is kept.
    /// </summary>
    private IReadOnlyList<BetaFeedbackQuestionAnswer> ScopedQuestionAnswers(
        IReadOnlySet<Guid> feedbackGroupIds,
        Guid? storyRouteId,
        bool includeHidden = false)
        => _project.BetaFeedback.Receipts
            .Where(receipt => feedbackGroupIds.Contains(receipt.FeedbackGroupId))
            .SelectMany(receipt => receipt.QuestionAnswers)
            .Where(answer => !string.IsNullOrWhiteSpace(answer.Text))
            .Where(answer => includeHidden || !_hiddenReaders.Contains(answer.ReaderName))
            .Where(answer => answer.TargetId == Guid.Empty || (!storyRouteId.HasValue ||
                 answer.StoryRouteId == storyRouteId))
            .Where(IsQuestionAnswerVisibleToActiveBook)
            .ToList();

    /// <summary>
    /// A target counts only if the active workspace's catalog resolves it as a scene or as a
    /// folder; a target found under neither kind hides the answer.
    /// </summary>
    private bool IsQuestionAnswerVisibleToActiveBook(BetaFeedbackQuestionAnswer answer)
        => answer.TargetId == Guid.Empty ||
           _targetCatalog.Find(_project.ActiveWorkspaceId, answer.TargetId, BetaFeedbackTargetKind.Scene) is not null ||
           _targetCatalog.Find(_project.ActiveWorkspaceId, answer.TargetId, BetaFeedbackTargetKind.Folder) is not null;

    /// <summary>
    /// Counts with ScopedAnnotations' second argument set to true, as both AnnotationCountByReader
    /// overloads do; the row builders omit it.
    /// </summary>
    private int AnnotationCountForGroup(Guid? feedbackGroupId)
        => ScopedAnnotations(feedbackGroupId, true).Count;

    /// <summary>
    /// Names are trimmed and grouped case-insensitively, so "Ann" and " ann " give one key with
    /// count 2, spelled as the group's first trimmed name. Blank names are skipped. The result also
    /// uses a case-insensitive comparer, so lookups in any casing match.
    /// </summary>
    private IReadOnlyDictionary<string, int> AnnotationCountByReader(
        Guid? feedbackGroupId)
        => ScopedAnnotations(feedbackGroupId, true)
            .Where(annotation => !string.IsNullOrWhiteSpace(annotation.ReaderName))
            .GroupBy(annotation => annotation.ReaderName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Count(),
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Same counting as the single-group overload, but over every group in the set.
    /// </summary>
    private IReadOnlyDictionary<string, int> AnnotationCountByReader(
        IReadOnlySet<Guid> feedbackGroupIds)
        => ScopedAnnotations(feedbackGroupIds, true)
            .Where(annotation => !string.IsNullOrWhiteSpace(annotation.ReaderName))
            .GroupBy(annotation => annotation.ReaderName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Count(),
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Groups marks by SceneId and orders each scene's rows by Start, breaking ties by reader name
    /// in current-culture case-insensitive order. For example, Zoe at 120, Ben at 40 and Ann at 40
    /// come out as Ann, Ben, Zoe.
    /// </summary>
    private IReadOnlyDictionary<Guid, IReadOnlyList<BetaAnnotationRowVm>> BuildAnnotationRowsByScene(
        Guid? feedbackGroupId)
    {
        // Materialised once, so the empty check and the grouping do not enumerate the scope twice.
        var annotations = ScopedAnnotations(feedbackGroupId).ToList();
        if (annotations.Count == 0)
            return new Dictionary<Guid, IReadOnlyList<BetaAnnotationRowVm>>();

        return annotations
            .GroupBy(annotation => annotation.SceneId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<BetaAnnotationRowVm>)group
                    .OrderBy(annotation => annotation.Start)
                    .ThenBy(annotation => annotation.ReaderName, StringComparer.CurrentCultureIgnoreCase)
                    .Select(BuildAnnotationRow)
                    .ToList());
    }

    /// <summary>
    /// Set-based twin of the overload above, with the same empty shortcut and ordering.
    /// </summary>
    private IReadOnlyDictionary<Guid, IReadOnlyList<BetaAnnotationRowVm>> BuildAnnotationRowsByScene(
        IReadOnlySet<Guid> feedbackGroupIds)
    {
        var annotations = ScopedAnnotations(feedbackGroupIds).ToList();
        if (annotations.Count == 0)
            return new Dictionary<Guid, IReadOnlyList<BetaAnnotationRowVm>>();

        return annotations
            .GroupBy(annotation => annotation.SceneId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<BetaAnnotationRowVm>)group
                    .OrderBy(annotation => annotation.Start)
                    .ThenBy(annotation => annotation.ReaderName, StringComparer.CurrentCultureIgnoreCase)
                    .Select(BuildAnnotationRow)
                    .ToList());
    }

    /// <summary>
    /// A blank reader name gets the fallback brush. Otherwise the palette colour is derived from
    /// the name, so one reader's rows share a swatch.
    /// </summary>
    private BetaAnnotationRowVm BuildAnnotationRow(BetaFeedbackReaderAnnotation annotation)
    {
        var swatch = string.IsNullOrWhiteSpace(annotation.ReaderName)
            ? Themes.ThemeBrushFallbacks.Unresolved
            : new Avalonia.Media.SolidColorBrush(BetaReaderPalette.ColorFor(annotation.ReaderName));
        // The same key is used to read the current disposition and note and to build both setter
        // commands, so edits land where they are read back.
        var key = BetaFeedbackDispositionKey.ForAnnotation(annotation.AnnotationId);
        return new BetaAnnotationRowVm(
            annotation.AnnotationId,
            annotation.ReaderName,
            swatch,
            annotation.Excerpt,
            annotation.Comment,
            annotation.Start,
            annotation.Reaction,
            _project.BetaFeedback.DispositionFor(key),
            BuildSetDispositionCommand(key),
            BuildAnnotationPeekCommand(annotation),
            _project.BetaFeedback.NoteFor(key),
            BuildSetDispositionNoteCommand(key));
    }

    private System.Windows.Input.ICommand? BuildAnnotationPeekCommand(BetaFeedbackReaderAnnotation annotation)
    {
        // A mark with no catalog title, snapshot title or excerpt has nothing
        // to show, so the row gets no Peek control.
        var scene = _targetCatalog.Find(
                _project.ActiveWorkspaceId,
                annotation.SceneId,
                BetaFeedbackTargetKind.Scene)?.Title
            ?? ReadSnapshotScene(annotation.ArtifactId, annotation.SceneId)?.Title
            ?? annotation.Excerpt;
        if (string.IsNullOrWhiteSpace(scene))
            return null;
        // The lambda captures this annotation, so the peek opens for the mark this row was built
        // from.
        return new RelayCommand(() => OpenSnapshotPeek(annotation));
    }

    /// <summary>Opens a read-only peek at the scene a reader mark was made in,
    /// with the snapshot text the mark was made against and the current text.</summary>
    private void OpenSnapshotPeek(BetaFeedbackReaderAnnotation opened)
    {
        var descriptor = _targetCatalog.Find(
            _project.ActiveWorkspaceId,
            opened.SceneId,
            BetaFeedbackTargetKind.Scene);
        var snapshot = ReadSnapshotScene(opened.ArtifactId, opened.SceneId);
        var snapshotText = snapshot?.Text;
        // Live text is looked up only while the scene is still in the catalog; for a scene missing
        // from it, the peek has snapshot text alone.
        var liveText = descriptor is null ? null : FindLiveSceneText(opened.SceneId);
        var title = descriptor?.Title ?? snapshot?.Title;
        // Used when neither the catalog nor the snapshot supplies a non-blank title.
        if (string.IsNullOrWhiteSpace(title))
            title = "Marked passage";
        // Position comes from the catalog descriptor, then the snapshot's StoryPath, then an empty
        // string.
        var position = descriptor is not null
            ? BetaTargetLabel.Position(descriptor)
            : snapshot?.StoryPath ?? string.Empty;

        // Passes all marks on this scene in the current selection scope, this mark's artifact and
        // id, and its Start offset. The delegate lets the peek load the same scene's text from
        // another artifact.
        SnapshotPeek = new BetaSnapshotPeekVm(
            title,
            position,
            opened.ReaderName,
            snapshotText,
            liveText,
            CloseSnapshotPeekCommand,
            _settings,
            ScenePeekMarks(opened.SceneId),
            opened.ArtifactId,
            opened.AnnotationId,
            candidateArtifactId => ReadSnapshotSceneText(candidateArtifactId, opened.SceneId),
            opened.Start);
        // Both notifications are raised so bindings to the peek content and to its open state
        // refresh together.
        OnPropertyChanged(nameof(SnapshotPeek));
        OnPropertyChanged(nameof(SnapshotPeekIsOpen));
    }

    /// <summary>A live scene peek is offered when the scene still has current
    /// text or a snapshot among the scoped feedback.</summary>
    private System.Windows.Input.ICommand? BuildLiveScenePeekCommand(
        Guid sceneId,
        IReadOnlySet<Guid>? feedbackGroupIds = null)
    {
        // No command is offered only when the scene has neither live text nor a scoped artifact
        // holding a snapshot of it.
        if (FindLiveSceneText(sceneId) is null &&
            ScenePeekArtifactId(sceneId, feedbackGroupIds) == Guid.Empty)
            return null;
        return new RelayCommand(() => OpenLiveScenePeek(sceneId, feedbackGroupIds));
    }

    /// <summary>
    /// Artifact ids from the scene's marks are tried first, then those of scoped entries targeting
    /// the scene. The first non-empty id with a snapshot wins, and Guid.Empty means none qualifies.
    /// </summary>
    private Guid ScenePeekArtifactId(Guid sceneId, IReadOnlySet<Guid>? feedbackGroupIds = null) =>
        ScenePeekMarks(sceneId, feedbackGroupIds).Select(mark => mark.ArtifactId)
            .Concat(ScenePeekEntries(feedbackGroupIds)
                .Where(entry => entry.TargetKind == BetaFeedbackTargetKind.Scene
                                && entry.TargetId == sceneId)
                .Select(entry => entry.ArtifactId))
            .FirstOrDefault(candidate => candidate != Guid.Empty && HasSnapshot(candidate));

    /// <summary>
    /// With no explicit set, the selected group's entries are used, or every entry in the active
    /// workspace when no group is selected. With a set, the entries of each listed group are
    /// concatenated.
    /// </summary>
    private IReadOnlyList<BetaFeedbackEntry> ScenePeekEntries(IReadOnlySet<Guid>? feedbackGroupIds)
        => feedbackGroupIds is null
            ? _selectedFeedbackGroupId is not { } groupId
                ? _project.BetaFeedback.EntriesForWorkspace(_project.ActiveWorkspaceId)
                : _project.BetaFeedback.EntriesForGroup(groupId, _project.ActiveWorkspaceId)
            : feedbackGroupIds.SelectMany(groupId =>
                _project.BetaFeedback.EntriesForGroup(groupId, _project.ActiveWorkspaceId)).ToList();

    /// <summary>Shows the current text of a scene together with the scoped
    /// reader marks and snapshot for it, in the same read-only peek used for
    /// received snapshots.</summary>
    private void OpenLiveScenePeek(Guid sceneId, IReadOnlySet<Guid>? feedbackGroupIds = null)
    {
        var descriptor = _targetCatalog.Find(
            _project.ActiveWorkspaceId,
            sceneId,
            BetaFeedbackTargetKind.Scene);
        var liveText = FindLiveSceneText(sceneId);
        // Borrow context from a received snapshot that still holds this scene.
        var contextArtifactId = ScenePeekArtifactId(sceneId, feedbackGroupIds);
        // An empty context id means no snapshot qualified, so the peek shows live text only.
        var snapshot = contextArtifactId == Guid.Empty
            ? null
            : ReadSnapshotScene(contextArtifactId, sceneId);
        // Reader names from marks and scene-targeted entries are trimmed and deduplicated
        // case-insensitively, then joined with ", " into the peek's reader field.
        var names = ScenePeekMarks(sceneId, feedbackGroupIds).Select(mark => mark.ReaderName)
            .Concat(ScenePeekEntries(feedbackGroupIds)
                .Where(entry => entry.TargetKind == BetaFeedbackTargetKind.Scene &&
                                entry.TargetId == sceneId)
                .Select(entry => entry.ReaderName))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);

        // Guid.Empty and a null start are passed because this peek is not opened from any single
        // mark.
        SnapshotPeek = new BetaSnapshotPeekVm(
            descriptor?.Title ?? snapshot?.Title ?? "Scene",
            descriptor is not null ? BetaTargetLabel.Position(descriptor) : snapshot?.StoryPath ?? string.Empty,
            string.Join(", ", names),
            snapshot?.Text,
            liveText,
            CloseSnapshotPeekCommand,
            _settings,
            ScenePeekMarks(sceneId, feedbackGroupIds),
            contextArtifactId,
            Guid.Empty,
            candidateArtifactId => ReadSnapshotSceneText(candidateArtifactId, sceneId),
            null);
        OnPropertyChanged(nameof(SnapshotPeek));
        OnPropertyChanged(nameof(SnapshotPeekIsOpen));
    }

    /// <summary>
    /// Uses the explicit group set when given, else the selected group. The final flag is true only
    /// for marks whose reaction IsStamped and that carry no comment.
    /// </summary>
    private IReadOnlyList<BetaPeekMark> ScenePeekMarks(
        Guid sceneId,
        IReadOnlySet<Guid>? feedbackGroupIds = null)
        => (feedbackGroupIds is null ? ScopedAnnotations(_selectedFeedbackGroupId) : ScopedAnnotations(feedbackGroupIds))
            .Where(annotation => annotation.SceneId == sceneId)
            .Select(annotation => new BetaPeekMark(
                annotation.AnnotationId,
                annotation.ArtifactId,
                annotation.ReaderName,
                annotation.Excerpt,
                annotation.Comment,
                annotation.Start,
                annotation.Length,
                annotation.Reaction.IsStamped() && !annotation.HasComment))
            .ToList();

    /// <summary>
    /// The artifact id is taken from the receipt. The command is withheld when the scene has no
    /// live text and that artifact has no snapshot. Title and position are captured for use when
    /// the command runs.
    /// </summary>
    private System.Windows.Input.ICommand? BuildImportedScenePeekCommand(
        BetaFeedbackImportReceipt receipt,
        Guid sceneId,
        string title,
        string positionText)
    {
        var artifactId = ReceiptArtifactId(receipt);
        if (FindLiveSceneText(sceneId) is null && !HasSnapshot(artifactId))
            return null;
        return new RelayCommand(() =>
            OpenImportedScenePeek(receipt, artifactId, sceneId, title, positionText));
    }
}
