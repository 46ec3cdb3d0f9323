/*
 * Builds the flat, id-checked lists of scene data, potential links, beats and background notes
 * that the serializer persists. Scenes come from a breadth-first walk of each workspace's three
 * scene-position folders, plus the scenes held directly in the library recycle bin. Notes come
 * from the background note folder tree plus the bin's notes. Every list passes through
 * ReferenceIdentityTraversal.Distinct: a repeated reference appears once, and two objects sharing
 * an id throw PersistenceException. ToArray runs the lazy traversal, so failures surface at the
 * call.
 */
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;

namespace Elvoro.Persistence.ProjectSerializer;

/// <summary>
/// Collects exact persistable roots before ids are assigned. Recycle bins are separate
/// aggregates: never traverse their contained workspace models or auxiliary collections.
/// Every returned instance is distinct and has exactly one non-empty entity id.
/// </summary>
internal static class PersistableGraph
{
    public static IReadOnlyList<SceneData> AllSceneData(ProjectManager project)
        // A recycled scene retains one live, workspace-unreachable aggregate.
        // Serialize it once from the recycle bin; mixed live/recycled ownership
        // remains a typed failure.
        => ReferenceIdentityTraversal.Distinct(
                LiveSceneData(project)
                    .Concat(project.LibraryRecycleBin.Items.Items.OfType<SceneData>()),
                sceneData => sceneData.Id.Value,
                "scene data")
            .ToArray();

    /// <summary>
    /// One tracker spans the roots of every workspace, so a folder object reached from two
    /// positions or two workspaces is expanded once, and its scenes are listed once.
    /// </summary>
    private static IReadOnlyList<SceneData> LiveSceneData(ProjectManager project)
        => ReferenceIdentityTraversal.Distinct(
                ReferenceIdentityTraversal.BreadthFirst(
                        project.Workspaces
                            .SelectMany(workspace => new[]
                            {
                                workspace.StoryScenePosition,
                                workspace.OffScreenScenePosition,
                                workspace.PotentialScenePosition
                            }),
                        folder => folder.Items.Items.OfType<SceneFolder>(),
                        folder => folder.Id.Value,
                        "scene folder")
                    .SelectMany(folder => folder.Items.Items.OfType<SceneData>()),
                sceneData => sceneData.Id.Value,
                "live scene data")
            .ToArray();

    /// <summary>
    /// Each call rebuilds AllSceneData, so the scene traversal and its id checks rerun before
    /// potentials are collected; AllBeatData does the same.
    /// </summary>
    public static IReadOnlyList<PotentialScene> AllPotentialLinks(ProjectManager project)
        => ReferenceIdentityTraversal.Distinct(
                AllSceneData(project)
                    .SelectMany(sceneData => sceneData.Potentials.Items),
                potential => potential.Id.Value,
                "potential scene")
            .ToArray();

    public static IReadOnlyList<BeatData> AllBeatData(ProjectManager project)
        => ReferenceIdentityTraversal.Distinct(
                AllSceneData(project)
                    .SelectMany(sceneData => sceneData.Beats.Items),
                beatData => beatData.Id.Value,
                "beat data")
            .ToArray();

    /// <summary>
    /// Only the single BackgroundNoteRoot tree is walked. Recycled notes are appended after the
    /// live ones, so a note found in both by the same reference keeps its live position.
    /// </summary>
    public static IReadOnlyList<BackgroundNote> AllBackgroundNotes(ProjectManager project)
        => ReferenceIdentityTraversal.Distinct(
                ReferenceIdentityTraversal.BreadthFirst<BackgroundNoteFolder>(
                        [project.LibraryManager.BackgroundNoteRoot],
                        folder => folder.Items.Items.OfType<BackgroundNoteFolder>(),
                        folder => folder.Id.Value,
                        "background note folder")
                    .SelectMany(folder => folder.Items.Items.OfType<BackgroundNote>())
                    .Concat(project.LibraryRecycleBin.Items.Items.OfType<BackgroundNote>()),
                note => note.Id.Value,
                "background note")
            .ToArray();
}
