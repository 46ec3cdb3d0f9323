/*
 * Builds the viewer's read-only scene data from a project, with each part kept or left out
 * according to a publish scope. Project collects the scenes, makes one detail record per scene,
 * and then calls ProjectScene for each scene. ProjectScene appends to five shared lists, which
 * become the arrays of the returned snapshot. A section that is out of scope becomes an empty
 * string, an empty array or null rather than being dropped. Each document is keyed by a string
 * path made from the scene id and a role.
 */
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.Ids;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Workspace;
using Elvoro.VisualCore.Text;

namespace Elvoro.Persistence.ViewerArtifact;

internal static class SceneViewerSnapshotProjector
{
    /// <summary>
    /// Both results come from allScenes, so the detail array lists scenes in the same order that
    /// their rows were appended to the snapshot lists.
    /// </summary>
    internal static (ViewerSceneDetail[] Scenes, ViewerSceneReadSnapshot Snapshot) Project(
        ProjectManager projectManager,
        IReadOnlySet<Guid> publishedNoteIds,
        ViewerPublishScope scope)
    {
        ArgumentNullException.ThrowIfNull(projectManager);
        ArgumentNullException.ThrowIfNull(publishedNoteIds);
        ArgumentNullException.ThrowIfNull(scope);

        var roots = SceneViewerRootMembership.Enumerate(projectManager.ActiveWorkspace);
        // ToDictionary throws if the root enumeration yields the same scene id twice.
        var rootIds = roots.ToDictionary(entry => entry.Scene.Id, entry => entry.OnScreen);
        // Root scenes come first, and DistinctBy keeps the first entry for each id, so a root
        // entry wins over the workspace copy of the same scene.
        var allScenes = roots.Select(entry => entry.Scene)
            .Concat(projectManager.WorkspaceManager.GetAllScenes().Select(scene => scene.Scene.Data))
            .DistinctBy(scene => scene.Id)
            .ToArray();
        // A summary is empty both when the section is out of scope and when the scene has no
        // summary.
        var includeSummaries = scope.Includes(ViewerSectionKind.SceneSummaries);
        var scenes = allScenes.Select(scene => new ViewerSceneDetail(
            scene.Id.Value,
            scene.Title,
            includeSummaries ? scene.Summary ?? string.Empty : string.Empty)).ToArray();

        var documents = new List<ViewerFormattedDocument>();
        var uiState = new List<ViewerSceneReadMetadata>();
        var metrics = new List<ViewerSceneMetric>();
        var beatTags = new List<ViewerBeatTag>();
        var beatRelations = new List<ViewerBeatRelation>();

        foreach (var scene in allScenes)
        {
            // A scene that is not a root, or a root whose OnScreen flag is false, is marked off
            // screen.
            var onScreen = rootIds.TryGetValue(scene.Id, out var isRoot) && isRoot;
            ProjectScene(scene, onScreen, publishedNoteIds, scope,
                documents, uiState, metrics, beatTags, beatRelations);
        }

        return (
            scenes,
            new ViewerSceneReadSnapshot(
                documents.ToArray(),
                uiState.ToArray(),
                metrics.ToArray(),
                beatTags.ToArray(),
                beatRelations.ToArray()));
    }

    /// <summary>
    /// Adds one metadata row and one manuscript document for the scene, plus metrics, beat
    /// documents, tags and relations where the scope allows them.
    /// </summary>
    private static void ProjectScene(
        SceneData scene,
        bool onScreen,
        IReadOnlySet<Guid> publishedNoteIds,
        ViewerPublishScope scope,
        List<ViewerFormattedDocument> documents,
        List<ViewerSceneReadMetadata> scenes,
        List<ViewerSceneMetric> metrics,
        List<ViewerBeatTag> beatTags,
        List<ViewerBeatRelation> beatRelations)
    {
        var includeLibrary = scope.Includes(ViewerSectionKind.Library);
        var includeManuscript = scope.Includes(ViewerSectionKind.BackgroundNotes);
        var sceneId = scene.Id.Value;
        // The POV id is null when Library is out of scope or when the id is Guid.Empty. Attached
        // notes keep only ids in publishedNoteIds, and they and the markers are deduplicated.
        scenes.Add(new ViewerSceneReadMetadata(
            sceneId,
            includeLibrary && scene.PovCharacterId.Value != Guid.Empty ? scene.PovCharacterId.Value : null,
            onScreen,
            ToViewerStatus(scene.Status),
            scope.Includes(ViewerSectionKind.SceneNotes) ? scene.Notes : string.Empty,
            scope.Includes(ViewerSectionKind.Consequences)
                ? scene.Consequences.Items.Select(consequence => new ViewerConsequence(
                    consequence.OutcomeId.Value,
                    consequence.SubjectTagIds.Select(subjectId => subjectId.Value).ToArray(),
                    consequence.Scale,
                    consequence.Text)).ToArray()
                : [],
            includeManuscript
                ? scene.AttachedNoteIds.Select(noteId => noteId.Value).Where(publishedNoteIds.Contains).Distinct().ToArray()
                : [],
            includeLibrary
                ? scene.MarkerIds.Select(markerId => markerId.Value).Distinct().ToArray()
                : []));

        if (scope.Includes(ViewerSectionKind.Metrics))
        {
            metrics.AddRange(scene.Metrics.Items.Select(metric => new ViewerSceneMetric(
                sceneId,
                metric.MetricKeyId.Value,
                metric.Value)));
        }

        // The manuscript document is added whatever the scope, always at ordinal 0; only its
        // annotations and comments depend on the scope.
        documents.Add(new ViewerFormattedDocument(
            DocumentId(sceneId, "manuscript"),
            sceneId,
            ViewerDocumentKind.Manuscript,
            0,
            "Manuscript",
            scene.Draft.Text,
            ToViewerRuns(FormatSpanConverter.ToRuns(scene.Draft.Formats.Items)),
            ProjectAnnotations(scene.Draft.Annotations.Items, scope),
            ProjectComments(scene.Draft.Comments.Items, scope)));

        // Leaving after the manuscript skips beat documents, and also their tags and relations,
        // which are only built inside the beat loop.
        if (!scope.Includes(ViewerSectionKind.PlanBeats))
        {
            return;
        }

        for (var index = 0; index < scene.Beats.Items.Count; index++)
        {
            var beat = scene.Beats.Items[index];
            // For example, beat id b in scene s gives "scene/s/beat/b", with both GUIDs in
            // hyphenated D form.
            var documentId = DocumentId(sceneId, $"beat/{beat.Id.Value:D}");
            // The ordinal is the beat's position in the scene. Beat documents carry no annotations
            // and a null comment list.
            documents.Add(new ViewerFormattedDocument(
                documentId,
                sceneId,
                ViewerDocumentKind.PlanBeat,
                index,
                beat.Title,
                beat.Description,
                ToViewerRuns(FormatSpanConverter.ToRuns(beat.DescriptionFormats.Items)),
                [],
                null));

            if (!includeLibrary)
            {
                continue;
            }

            // Each tag's ordinal is its index in the beat's tag list.
            for (var tagIndex = 0; tagIndex < beat.Tags.Items.Count; tagIndex++)
            {
                beatTags.Add(new ViewerBeatTag(documentId, tagIndex, beat.Tags.Items[tagIndex].Id.Value));
            }

            // Only shifts that have a target are counted. Shifts [A without target, B, C] give B
            // ordinal 0 and C ordinal 1.
            var relationOrdinal = 0;
            foreach (var shift in beat.Shifts.Items.Where(shift => shift.TargetTagId.HasValue))
            {
                beatRelations.Add(new ViewerBeatRelation(
                    documentId,
                    relationOrdinal++,
                    shift.Id.Value,
                    shift.TagId.Value,
                    shift.TargetTagId!.Value.Value,
                    shift.Valence,
                    shift.Magnitude));
            }
        }
    }

    internal static ViewerTextAnnotation[] ProjectAnnotations(
        IEnumerable<TextAnnotation> annotations,
        ViewerPublishScope scope)
    {
        if (!scope.Includes(ViewerSectionKind.Annotations))
        {
            return [];
        }

        // Annotations that point at a note are kept only when the background-notes section is
        // published, because attached notes are published with that section; tag-only annotations
        // stay either way.
        var includeNotes = scope.Includes(ViewerSectionKind.BackgroundNotes);
        // Ordering by Start, then BirthSequence, then Id gives a fixed order even when annotations
        // share a start and a sequence.
        return annotations
            .Where(annotation => includeNotes || !annotation.NoteId.HasValue)
            .OrderBy(annotation => annotation.Start)
            .ThenBy(annotation => annotation.BirthSequence)
            .ThenBy(annotation => annotation.Id.Value)
            .Select(annotation => new ViewerTextAnnotation(
                annotation.TagId?.Value,
                annotation.Start,
                annotation.Length,
                annotation.NoteId?.Value))
            .ToArray();
    }

    internal static ViewerDraftComment[] ProjectComments(
        IEnumerable<DraftComment> comments,
        ViewerPublishScope scope)
    {
        if (!scope.Includes(ViewerSectionKind.DraftComments))
        {
            return [];
        }

        // Comments are sorted by Start and then BirthSequence; there is no third key.
        return comments
            .OrderBy(comment => comment.Start)
            .ThenBy(comment => comment.BirthSequence)
            .Select(ToViewerComment)
            .ToArray();
    }

    /// <summary>
    /// Any value outside the four listed statuses throws, so the projection fails instead of
    /// publishing an unknown status.
    /// </summary>
    private static ViewerSceneStatus ToViewerStatus(SceneStatus status) => status switch
    {
        SceneStatus.Outline => ViewerSceneStatus.Outline,
        SceneStatus.Draft => ViewerSceneStatus.Draft,
        SceneStatus.Revised => ViewerSceneStatus.Revised,
        SceneStatus.Done => ViewerSceneStatus.Done,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Scene status is undefined.")
    };

    /// <summary>
    /// Kinds are matched by name through Enum.Parse. A FormatRun kind with no ViewerFormatKind
    /// member of the same name throws ArgumentException.
    /// </summary>
    internal static ViewerFormatRun[] ToViewerRuns(IEnumerable<FormatRun> runs)
        => runs.Select(run => new ViewerFormatRun(
            Enum.Parse<ViewerFormatKind>(run.Kind.ToString()),
            run.Start,
            run.Length,
            run.IndentLevel,
            run.ColorHex)).ToArray();

    internal static ViewerDraftComment ToViewerComment(DraftComment comment)
        => new(comment.Body, comment.Start, comment.Length, comment.Resolved);

    /// <summary>
    /// For example, role "manuscript" gives "scene/{sceneId:D}/manuscript".
    /// </summary>
    private static string DocumentId(Guid sceneId, string role)
        => $"scene/{sceneId:D}/{role}";
}
