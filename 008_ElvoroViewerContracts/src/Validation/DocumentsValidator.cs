/*
 * Checks viewer contract data for internal consistency and throws InvalidDataException at the
 * first problem found. ValidateSceneDetails checks the scene details on their own.
 * ValidateSceneReadSnapshot checks a snapshot against those details and a library snapshot. It
 * first rejects null collections or records, then hands the documents to ValidateDocuments, then
 * checks scene metadata, metrics, beat tags and beat relations against ID sets built from library
 * nodes of each kind. The snapshot check reads SceneId from every detail without a null test, so
 * the details should pass ValidateSceneDetails first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Workspace;

namespace Elvoro.Viewer.Contracts.Validation;

internal static class DocumentsValidator
{
    /// <summary>
    /// Each detail must be non-null, must have a non-empty SceneId that is unique in the list, and
    /// must have non-null Title and Summary. An empty list passes, and so does a blank but non-null
    /// title.
    /// </summary>
    public static void ValidateSceneDetails(IReadOnlyList<ViewerSceneDetail> sceneDetails)
    {
        var ids = new HashSet<Guid>();
        foreach (var detail in sceneDetails)
        {
            // Short-circuiting rejects a null detail before SceneId is read. HashSet.Add returns
            // false for a repeat, so the second detail with the same SceneId throws.
            if (detail == null || detail.SceneId == Guid.Empty || !ids.Add(detail.SceneId))
            {
                throw new InvalidDataException("Viewer scene-detail identities are empty or duplicated.");
            }
            if (detail.Title == null || detail.Summary == null)
            {
                throw new InvalidDataException("Viewer scene-detail text fields are missing.");
            }
        }
    }

    public static void ValidateSceneReadSnapshot(
        ViewerSceneReadSnapshot snapshot,
        IReadOnlyCollection<ViewerSceneDetail> sceneDetails,
        LibraryViewerSnapshot librarySnapshot)
    {
        // All null checks run before anything else, because the later LINQ queries and loops would
        // otherwise fail with NullReferenceException instead of InvalidDataException.
        if (snapshot.Documents == null || snapshot.Scenes == null || snapshot.Metrics == null || snapshot.BeatTags == null || snapshot.BeatRelations == null
            || snapshot.Documents.Any(document => document == null) || snapshot.Scenes.Any(scene => scene == null)
            || snapshot.Metrics.Any(metric => metric == null) || snapshot.BeatTags.Any(tag => tag == null) || snapshot.BeatRelations.Any(relation => relation == null))
        {
            throw new InvalidDataException("Viewer Scene read snapshot has a missing collection or record.");
        }
        ValidateDocuments(snapshot.Documents, sceneDetails, librarySnapshot);
        var sceneIds = sceneDetails.Select(detail => detail.SceneId).ToHashSet();
        // Each set holds only nodes of one kind, so a real node ID of the wrong kind is rejected
        // wherever another kind is expected, such as a Marker ID used as a POV tag.
        var tagIds = librarySnapshot.Nodes.Where(node => node.Kind == ViewerLibraryNodeKind.Tag).Select(node => node.NodeId).ToHashSet();
        var metricIds = librarySnapshot.Nodes.Where(node => node.Kind == ViewerLibraryNodeKind.Metric).Select(node => node.NodeId).ToHashSet();
        var outcomeIds = librarySnapshot.Nodes.Where(node => node.Kind == ViewerLibraryNodeKind.Outcome).Select(node => node.NodeId).ToHashSet();
        var markerIds = librarySnapshot.Nodes.Where(node => node.Kind == ViewerLibraryNodeKind.Marker).Select(node => node.NodeId).ToHashSet();
        var attachableNoteIds = librarySnapshot.Nodes.Where(node => node.Kind == ViewerLibraryNodeKind.BackgroundNote).Select(node => node.NodeId).ToHashSet();
        var seen = new HashSet<Guid>();
        foreach (var scene in snapshot.Scenes)
        {
            // This check limits seen to known scene IDs and catches a duplicate entry. The
            // SetEquals check after the loop catches scenes with no entry, so each detail ends up
            // with exactly one metadata record.
            if (scene.SceneId == Guid.Empty || !sceneIds.Contains(scene.SceneId) || !seen.Add(scene.SceneId))
            {
                throw new InvalidDataException("Viewer Scene read metadata identity or coverage is invalid.");
            }
            if (!Enum.IsDefined(scene.Status) || scene.Notes == null)
            {
                throw new InvalidDataException("Viewer Scene read metadata is incomplete or undefined.");
            }
            // PovTagId is optional: null passes, while a present value must be a non-empty Tag ID.
            if (scene.PovTagId is { } povTagId && (povTagId == Guid.Empty || !tagIds.Contains(povTagId)))
            {
                throw new InvalidDataException("Viewer Scene read POV tag reference is missing.");
            }
            if (scene.Consequences == null || scene.Consequences.Any(consequence => consequence == null))
            {
                throw new InvalidDataException("Viewer Scene read consequence collection is missing.");
            }
            // AttachedNoteIds must be present, unlike MarkerIds below, which may be null. A
            // shorter Distinct count means a repeat: [a, b, a] gives 2 against a length of 3 and
            // throws.
            if (scene.AttachedNoteIds == null
                || scene.AttachedNoteIds.Any(noteId => !attachableNoteIds.Contains(noteId))
                || scene.AttachedNoteIds.Distinct().Count() != scene.AttachedNoteIds.Length)
            {
                throw new InvalidDataException("Viewer Scene attached Background Note reference is invalid.");
            }
            if (scene.MarkerIds != null && (scene.MarkerIds.Any(markerId => !markerIds.Contains(markerId)) || scene.MarkerIds.Distinct().Count() != scene.MarkerIds.Length))
            {
                throw new InvalidDataException("Viewer Scene Marker reference is invalid.");
            }
            // Consequences and their elements were checked as non-null above, so each one can be
            // read directly here.
            foreach (var consequence in scene.Consequences)
            {
                if (consequence.SubjectTagIds == null)
                {
                    throw new InvalidDataException("Viewer Scene read consequence is missing its subjects.");
                }
                if (consequence.OutcomeId == Guid.Empty || !outcomeIds.Contains(consequence.OutcomeId))
                {
                    throw new InvalidDataException("Viewer Scene read consequence Outcome reference is missing.");
                }
                if (consequence.SubjectTagIds.Any(subjectId => subjectId == Guid.Empty || !tagIds.Contains(subjectId)))
                {
                    throw new InvalidDataException("Viewer Scene read consequence subject Tag reference is missing.");
                }
                // Scale is optional; when present, NaN and positive or negative infinity are
                // rejected.
                if (consequence.Scale is { } scale && !double.IsFinite(scale))
                {
                    throw new InvalidDataException("Viewer Scene read consequence scale is invalid.");
                }
            }
        }
        if (!seen.SetEquals(sceneIds))
        {
            throw new InvalidDataException("Viewer Scene read metadata coverage is incomplete.");
        }
        // Rows are keyed by the pair, so a scene may hold one value per metric key, and the same
        // key may appear on different scenes.
        var metricRows = new HashSet<(Guid SceneId, Guid MetricKeyId)>();
        foreach (var metric in snapshot.Metrics)
        {
            if (metric.SceneId == Guid.Empty || metric.MetricKeyId == Guid.Empty || !sceneIds.Contains(metric.SceneId)
                || !metricIds.Contains(metric.MetricKeyId) || !double.IsFinite(metric.Value) || !metricRows.Add((metric.SceneId, metric.MetricKeyId)))
            {
                throw new InvalidDataException("Viewer Scene metric identity, reference, or value is invalid.");
            }
        }
        // ValidateDocuments has already made DocumentIds unique under the same ordinal comparison,
        // so ToDictionary cannot hit a duplicate key here.
        var planBeatDocs = snapshot.Documents
            .Where(document => document.Kind == ViewerDocumentKind.PlanBeat)
            .ToDictionary(document => document.DocumentId, StringComparer.Ordinal);
        foreach (var tag in snapshot.BeatTags)
        {
            // A beat tag must point to a PlanBeat document. An ID belonging to a Manuscript or any
            // other kind fails, as does an ID that matches only under a different letter case.
            if (string.IsNullOrWhiteSpace(tag.DocumentId) || !planBeatDocs.ContainsKey(tag.DocumentId) || !tagIds.Contains(tag.TagId))
            {
                throw new InvalidDataException("Viewer beat tag reference is invalid.");
            }
        }
        foreach (var relation in snapshot.BeatRelations)
        {
            // Both ends of a relation must be Tag nodes, and the relation must sit on a PlanBeat
            // document.
            if (string.IsNullOrWhiteSpace(relation.DocumentId) || !planBeatDocs.ContainsKey(relation.DocumentId)
                || !tagIds.Contains(relation.FromTagId) || !tagIds.Contains(relation.ToTagId))
            {
                throw new InvalidDataException("Viewer beat relation reference is invalid.");
            }
        }
    }

    /// <summary>
    /// This method builds its own scene, tag and Background Note sets rather than sharing the
    /// caller's, and stops at the first invalid document.
    /// </summary>
    private static void ValidateDocuments(
        IReadOnlyCollection<ViewerFormattedDocument> documents,
        IReadOnlyCollection<ViewerSceneDetail> sceneDetails,
        LibraryViewerSnapshot librarySnapshot)
    {
        var sceneIds = sceneDetails.Select(detail => detail.SceneId).ToHashSet();
        var tagIds = librarySnapshot.Nodes.Where(node => node.Kind == ViewerLibraryNodeKind.Tag).Select(node => node.NodeId).ToHashSet();
        var backgroundNoteIds = librarySnapshot.Nodes.Where(node => node.Kind == ViewerLibraryNodeKind.BackgroundNote).Select(node => node.NodeId).ToHashSet();
        var documentIds = new HashSet<string>(StringComparer.Ordinal);
        var sceneManuscriptCount = new HashSet<Guid>();
        foreach (var document in documents)
        {
            // Whitespace-only IDs count as empty. IDs are compared ordinally, so "A" and "a" are
            // treated as different documents.
            if (document == null || string.IsNullOrWhiteSpace(document.DocumentId) || !documentIds.Add(document.DocumentId))
            {
                throw new InvalidDataException("Viewer formatted-document identities are empty or duplicated.");
            }
            if (document.SceneId == Guid.Empty || !sceneIds.Contains(document.SceneId))
            {
                throw new InvalidDataException("Viewer formatted document has a missing scene reference.");
            }
            if (!Enum.IsDefined(document.Kind))
            {
                throw new InvalidDataException("Viewer formatted document kind is invalid.");
            }
            if (document.Title == null || document.Text == null)
            {
                throw new InvalidDataException("Viewer document has a missing text field.");
            }
            // The guards run only after Text is known to be non-null. Annotations are checked
            // against the Tag and Background Note sets built above.
            ValidationGuards.ValidateFormatRuns(document.Text, document.Runs);
            ValidationGuards.ValidateTextAnnotations(document.Text, document.Annotations, tagIds, backgroundNoteIds);
            ValidationGuards.ValidateDraftComments(document.Text, document.Comments);
            // Viewer Scene manuscript is one complete document; a real Scene has exactly one.
            if (document.Kind == ViewerDocumentKind.Manuscript && !sceneManuscriptCount.Add(document.SceneId))
            {
                // This throws when a scene has a second manuscript, using the same message as the
                // missing-manuscript case below.
                throw new InvalidDataException("Viewer scene manuscript coverage is incomplete.");
            }
        }
        // This throws when a scene has no manuscript. With scenes {A, B} and a manuscript only for
        // A, the set {A} does not equal {A, B}.
        if (!sceneManuscriptCount.SetEquals(sceneIds))
        {
            throw new InvalidDataException("Viewer scene manuscript coverage is incomplete.");
        }
    }
}
