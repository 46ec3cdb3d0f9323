/*
 * Builds a viewer artifact package for a project by making each selected workspace active in turn
 * and capturing that book's snapshots and assets. Capture checks the selection and publish scope,
 * then calls CaptureBook once per workspace. It merges the per-book asset inventories and payloads
 * by asset id and switches back to the previously active workspace when done. CaptureBook reads
 * its data through the project manager, not the workspace argument, so that workspace must already
 * be active when it runs.
 */
using Elvoro.AppDomain.Project;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Media;
using Elvoro.Viewer.Contracts.Review;
using Elvoro.Viewer.Contracts.Library;

namespace Elvoro.Persistence.ViewerArtifact;

public static class ViewerArtifactBuilder
{
    public static ViewerArtifactPackage Capture(
        ProjectManager projectManager,
        string projectDisplayName,
        IReadOnlyCollection<ViewerSectionKind>? includedSections = null,
        IReadOnlyCollection<Guid>? selectedBookIds = null,
        IReadOnlyDictionary<Guid, ViewerReviewSpec>? reviewSpecs = null)
    {
        ArgumentNullException.ThrowIfNull(projectManager);
        var scope = ViewerPublishScope.From(includedSections);
        // A null selection means every workspace. The hash set also merges duplicate ids, so a
        // selection of A, A counts as one id.
        var selectedIds = selectedBookIds is null ? null : selectedBookIds.ToHashSet();
        var workspaces = projectManager.Workspaces.Where(workspace => selectedIds is null || selectedIds.Contains(workspace.Id)).ToArray();
        // Throws when nothing matched or when a selected id matched no workspace. For example,
        // selecting A and X when only A exists gives one workspace against a set count of two.
        if (workspaces.Length == 0 || (selectedIds is not null && workspaces.Length != selectedIds.Count))
        {
            throw new ArgumentException("Viewer publish selection contains no books or an unknown book.", nameof(selectedBookIds));
        }

        // Saved so the finally block can switch back, even when a capture throws partway through.
        var previousWorkspaceId = projectManager.ActiveWorkspaceId;
        var books = new List<ViewerArtifactBookPackage>(workspaces.Length);
        var assets = new Dictionary<Guid, ViewerAsset>();
        var payloads = new Dictionary<Guid, ViewerArtifactAssetPayload>();
        try
        {
            foreach (var workspace in workspaces)
            {
                projectManager.SetActiveWorkspace(workspace.Id);
                var book = CaptureBook(projectManager, workspace, scope);
                // A book with no entry in reviewSpecs keeps a null ReviewSpec.
                books.Add(book.Package with
                {
                    ReviewSpec = reviewSpecs?.GetValueOrDefault(workspace.Id),
                });
                foreach (var asset in book.AssetInventory.Assets)
                {
                    // TryAdd keeps the first book's copy of an asset that several books share and
                    // drops later ones. The payload loop below does the same.
                    assets.TryAdd(asset.AssetId, asset);
                }

                foreach (var payload in book.AssetPayloads)
                {
                    payloads.TryAdd(payload.AssetId, payload);
                }
            }
        }
        finally
        {
            projectManager.SetActiveWorkspace(previousWorkspaceId);
        }

        // The inventory is sorted by asset id, so its order does not depend on book order.
        // Payloads stay in insertion order.
        var inventory = new ViewerAssetInventory(assets.Values.OrderBy(asset => asset.AssetId).ToArray());
        return ViewerArtifactPackage.Create(projectDisplayName, books, inventory, payloads.Values.ToArray(), scope.Kinds);
    }

    private static (
        ViewerArtifactBookPackage Package,
        ViewerAssetInventory AssetInventory,
        ViewerArtifactAssetPayload[] AssetPayloads)
        CaptureBook(
            ProjectManager projectManager,
            ProjectWorkspace projectWorkspace,
            ViewerPublishScope scope)
    {
        var timelineEntries = projectManager.TimelineManager.CaptureEntries().ToArray();
        var workspaceSnapshot = WorkspaceViewerSnapshotProjector.Project(projectManager, timelineEntries, scope);
        // When Library is outside the scope, the library projector is not called and the empty
        // snapshot is used.
        var librarySnapshot = scope.Includes(ViewerSectionKind.Library)
            ? LibraryViewerSnapshotProjector.Project(projectManager.LibraryManager, projectManager.Map, scope)
            : LibraryViewerSnapshot.Empty;
        // A scene's attached notes are limited to the note nodes in the library snapshot, so with
        // Library excluded the empty snapshot yields an empty set.
        var publishedNoteIds = librarySnapshot.Nodes
            .Where(node => node.Kind is ViewerLibraryNodeKind.BackgroundNote)
            .Select(node => node.NodeId)
            .ToHashSet();
        var (details, readSnapshot) = SceneViewerSnapshotProjector.Project(projectManager, publishedNoteIds, scope);
        // Takes the library snapshot built above, so this call must come after it.
        var assetProjection = ViewerArtifactAssetProjector.Project(projectManager, librarySnapshot, scope);

        // ReviewSpec starts as null here, and Capture fills it in for each workspace.
        var package = new ViewerArtifactBookPackage(
            new ViewerArtifactBook(projectWorkspace.Id, projectWorkspace.Name, false),
            details,
            workspaceSnapshot,
            librarySnapshot,
            readSnapshot,
            ReviewSpec: null);
        return (package, assetProjection.AssetInventory, assetProjection.AssetPayloads);
    }
}
