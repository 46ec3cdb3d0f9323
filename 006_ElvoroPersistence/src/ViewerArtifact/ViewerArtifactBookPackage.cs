/*
 * Bundles what was captured for one book: its book record, scene details, workspace, library and
 * scene-read snapshots, and an optional review spec.
 */
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Workspace;
using Elvoro.Viewer.Contracts.Review;

namespace Elvoro.Persistence.ViewerArtifact;

public sealed record ViewerArtifactBookPackage(
    ViewerArtifactBook Book,
    IReadOnlyList<ViewerSceneDetail> SceneDetails,
    WorkspaceViewerSnapshot WorkspaceSnapshot,
    LibraryViewerSnapshot LibrarySnapshot,
    ViewerSceneReadSnapshot SceneReadSnapshot,
    ViewerReviewSpec? ReviewSpec = null);
