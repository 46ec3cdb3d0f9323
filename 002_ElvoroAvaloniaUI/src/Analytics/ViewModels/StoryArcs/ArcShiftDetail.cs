using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics.Arcs;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.StoryArcs;

internal static class ArcShiftDetail
{
    /// <summary>
    /// Builds the feature-detail panel for the story beat at a graph node. Its open action opens
    /// the scene in the Scene Editor.
    /// </summary>
    public static GraphBeatDetailVm? BuildStoryBeatDetail(
        IReadOnlyList<DevelopmentShift> beats,
        int index,
        AnalysisService service,
        AnalysisFilter filter,
        LibraryManager library,
        Action<SceneId> openSceneEditor)
    {
        // Null beats or an out-of-range index mean no node is selected; null tells the caller to
        // show no panel.
        if (beats == null || index < 0 || index >= beats.Count)
        {
            return null;
        }

        SceneId? sceneId = ResolveSceneId(beats, index, service, filter);
        if (sceneId == null)
        {
            return null;
        }

        // A resolved id can still be missing from the library; the panel is then withheld.
        SceneData? scene = library.FindSceneData(sceneId.Value);
        if (scene == null)
        {
            return null;
        }

        return new GraphBeatDetailVm(
            scene.Title,
            scene.Summary,
            () => openSceneEditor(scene.Id));
    }

    /// <summary>
    /// Maps a shift node back to live scene data. Shifts carry a position (<see cref="DevelopmentShift.SceneIndex"/>)
    /// into the ordered scene list — not a direct scene id — so resolution goes through the
    /// filter's ordered-scene list.
    /// </summary>
    public static SceneId? ResolveSceneId(
        IReadOnlyList<DevelopmentShift> beats,
        int index,
        AnalysisService service,
        AnalysisFilter filter)
    {
        // Repeats the caller's bounds check because this method is public and may be called
        // directly with an empty list or a stale index.
        if (beats == null || index < 0 || index >= beats.Count)
        {
            return null;
        }

        DevelopmentShift beat = beats[index];
        IReadOnlyList<SceneId> ordered = service.OrderedSceneIds(filter).Select(id => new SceneId(id)).ToArray();
        // SceneIndex is a position in the filtered, ordered list, so a shift recorded under a
        // different filter can point past its end; that case yields null, not an exception.
        if (beat.SceneIndex < 0 || beat.SceneIndex >= ordered.Count)
        {
            return null;
        }

        return ordered[beat.SceneIndex];
    }
}
