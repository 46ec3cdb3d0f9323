/*
 * Holds one node's UI-only editor state, such as scroll offsets, selections and view toggles,
 * which editors write into on capture.
 */
using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.Library.ViewModels.ViewState;

public sealed class EditorViewState
{
    public double ScrollOffset { get; set; }
    public Guid? SelectedTraitItemId { get; set; }

    /// <summary>
    /// Get-only, so callers change entries rather than swap the dictionary.
    /// </summary>
    public Dictionary<Guid, bool> TraitFolderExpansion { get; } = new();
    public bool ShowArticleView { get; set; }
    public Guid? SelectedEventBeatId { get; set; }
    public Guid? SelectedConsequenceBeatId { get; set; }

    public bool SceneShowReadView { get; set; }
    public bool SceneShowWriteMode { get; set; }
    public double SceneScrollOffset { get; set; }
    public int DraftCaretOffset { get; set; }
    public double DraftScrollOffset { get; set; }
}
