/*
 * Groups the passage rows of one scene, or of one note, under a header that carries a command to
 * open that scene. The constructor fixes all state, and the header and combined excerpt text are
 * recomputed from it on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;

public sealed class TagPassageSceneGroupVm
{
    public TagPassageSceneGroupVm(
        int sceneIndex,
        string sceneTitle,
        IReadOnlyList<TagPassageRowVm> passages,
        Action<SceneId> openSceneInEditor,
        SceneId sceneDataId,
        bool isNoteGroup = false)
    {
        SceneIndex = sceneIndex;
        SceneTitle = sceneTitle;
        Passages = passages;
        SceneDataId = sceneDataId;
        // Notes have no manuscript scene to jump to, so their command does nothing.
        NavigateCommand = isNoteGroup
            ? new RelayCommand(static () => { })
            : new RelayCommand(() => openSceneInEditor(sceneDataId));
        IsNoteGroup = isNoteGroup;
    }

    public int SceneIndex { get; }
    public string SceneTitle { get; }
    public IReadOnlyList<TagPassageRowVm> Passages { get; }
    public SceneId SceneDataId { get; }
    public bool IsNoteGroup { get; }
    public RelayCommand NavigateCommand { get; }

    /// <summary>
    /// For example, a note group titled "Ideas" shows "Note  Ideas" with two spaces, while a scene
    /// group shows its title unchanged.
    /// </summary>
    public string SceneHeaderText =>
        IsNoteGroup ? "Note  " + SceneTitle : SceneTitle;

    /// <summary>The passages' excerpts joined by blank lines into one readable run.</summary>
    public string CombinedExcerptText =>
        string.Join("\n\n", Passages.Select(static passage => passage.Excerpt));
}
