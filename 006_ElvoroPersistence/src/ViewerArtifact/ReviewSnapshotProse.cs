using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Review;

namespace Elvoro.Persistence.ViewerArtifact;

/// <summary>
/// Resolves review passages against exactly the scene-read snapshot bound to
/// an artifact instance. Artifact content is memoized only after parsing the
/// retained snapshot; changed text cannot replace already-located passages.
/// </summary>
public sealed class ReviewSnapshotProse
{
    private readonly ReviewSnapshotStore _store;
    private readonly Dictionary<Guid, IReadOnlyDictionary<Guid, ReviewSnapshotScene>> _scenesByArtifact;

    /// <summary>Creates a reader over a project's retained snapshot store.</summary>
    public ReviewSnapshotProse(ReviewSnapshotStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _scenesByArtifact = new();
    }

    /// <summary>Creates a snapshot reader for an absolute project root, or null without one.</summary>
    public static ReviewSnapshotProse? ForProject(string? projectRoot)
        => !string.IsNullOrWhiteSpace(projectRoot) && Path.IsPathFullyQualified(projectRoot)
            ? new(new(projectRoot))
            : null;

    /// <summary>Returns one exact scene's retained Markdown, or null if unavailable.</summary>
    public string? SceneText(Guid artifactId, Guid sceneId)
        => Scene(artifactId, sceneId)?.Text;

    /// <summary>Returns one exact scene's retained provenance and Markdown, or null if unavailable.</summary>
    public ReviewSnapshotScene? Scene(Guid artifactId, Guid sceneId)
    {
        // Guid.Empty never names a retained artifact or scene, so it short-circuits before any
        // file is opened.
        if (artifactId == Guid.Empty || sceneId == Guid.Empty)
            return null;
        if (!_scenesByArtifact.TryGetValue(artifactId, out var scenes))
        {
            // A failed read is memoized as null too, so an unreadable artifact is not reopened
            // until Forget clears the cache.
            scenes = ReadScenes(artifactId);
            _scenesByArtifact[artifactId] = scenes;
        }

        return scenes is not null
               && scenes.TryGetValue(sceneId, out var scene)
            ? scene
            : null;
    }

    /// <summary>
    /// Drops everything this reader has learned about retained artifacts.
    /// An artifact's identity names one immutable snapshot, so a reviewer
    /// resolved once is the same forever — but a project re-homes its
    /// snapshots, and then the name on disk must be asked again rather
    /// than answered from memory.
    /// </summary>
    public void Forget()
        => _scenesByArtifact.Clear();

    private IReadOnlyDictionary<Guid, ReviewSnapshotScene>? ReadScenes(Guid artifactId)
    {
        try
        {
            using var package = _store.Open(artifactId);
            if (package is null) return null;
            using var archive = ViewerArtifactArchive.Open(package);
            var scenes = new Dictionary<Guid, ReviewSnapshotScene>();
            foreach (var book in archive.Manifest.Books)
            {
                var details = archive.ReadSceneDetails(book.BookId)
                                     .ToDictionary(detail => detail.SceneId);
                var targets = book.HasReviewSpec
                              ? archive.ReadReviewSpec(book.BookId).TargetLevels
                                       .SelectMany(level => level.Targets)
                                       .ToList()
                              : [];
                var folderByScene = targets.Where(target =>
                                                      target.Kind
                                                      == ViewerReviewTargetKind
                                                          .Folder)
                                           .GroupBy(target => target.TargetId)
                                           .ToDictionary(group => group.Key,
                                                         group => group.First());
                var sceneFolders = targets
                                   .Where(target => target.Kind
                                                    == ViewerReviewTargetKind
                                                       .Scene)
                                   .OrderBy(target => target.SceneIds.Length)
                                   .ToList();
                var snapshot = archive.ReadSceneReadSnapshot(book.BookId);
                foreach (var document in snapshot.Documents)
                {
                    // Only scene documents are indexed; other document kinds carry no scene id
                    // worth resolving.
                    if (document.Kind != ViewerDocumentKind.Manuscript) continue;
                    details.TryGetValue(document.SceneId, out var detail);
                    folderByScene.TryGetValue(document.SceneId, out var ownFolder);
                    var owningFolder = sceneFolders.FirstOrDefault(target
                                                                       => target
                                                                          .SceneIds
                                                                          .Contains(document
                                                                                .SceneId));
                    // Title falls back from the folder target to the scene detail to a fixed
                    // label, so every resolved scene has a non-null title.
                    var title = ownFolder?.Title ?? detail?.Title ?? "Marked passage";
                    // A scene's own folder target gives its story path directly; otherwise the
                    // path is built from the containing scene target, or is empty when none lists
                    // it.
                    var folderPath = ownFolder?.StoryPath
                                     ?? FolderPath(owningFolder);
                    // A scene id repeated across books keeps the last book's entry.
                    scenes[document.SceneId] = new(book.BookId, book.Name, title,
                                                   folderPath, document.Text);
                }
            }

            return scenes;
        }
        catch (Exception exception) when (exception is IOException
                                              or InvalidDataException
                                              or UnauthorizedAccessException
                                              or InvalidOperationException
                                              or ArgumentException
                                              or KeyNotFoundException)
        {
            // Opening the artifact or reading its snapshot failed; prose is unresolvable.
            return null;
        }
    }

    /// <summary>
    /// Joins story path and title with "/", skipping blank parts; for example "Part One" and
    /// "Chapter 2" give "Part One/Chapter 2", and a blank path gives just "Chapter 2".
    /// </summary>
    private static string FolderPath(ViewerReviewTargetSpec? folder)
        => folder is null
               ? string.Empty
               : string.Join("/",
                             new[] { folder.StoryPath, folder.Title }.Where(part
                                                                                => !string
                                                                                     .IsNullOrWhiteSpace(part)));
}
