using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Elvoro.AvaloniaUI.Workspace.ViewModels;

/// <summary>
/// One free-text field in a <see cref="WorkspaceEditVm"/>. Held as a draft with a baked
/// in commit action so the dialog can commit every field uniformly: a relationship is a
/// lone summary field, an element carries both a name and a description.
/// </summary>
public partial class WorkspaceEditFieldVm : ObservableObject
{
    /// <summary>
    /// Baseline for CommitIfChanged, fixed at construction; later draft edits never move it.
    /// </summary>
    private readonly string _originalText;
    private readonly Action<string> _commit;

    [ObservableProperty]
    private string _draft;

    public WorkspaceEditFieldVm(string watermark, string initial, Action<string> commit)
    {
        Watermark = watermark;
        _originalText = initial;
        _draft = initial;
        _commit = commit;
    }

    public string Watermark { get; }

    /// <summary>
    /// Commits the draft only when it differs from what the field opened with, so that
    /// committing an empty field never fires a transient rename of a scene to blank.
    /// </summary>
    public void CommitIfChanged()
    {
        // A null draft is treated as empty text, so clearing a field that opened non-empty still
        // commits "".
        var draft = Draft ?? "";
        // Ordinal comparison: a draft differing only in case or whitespace still counts as a
        // change and commits.
        if (draft == _originalText)
        {
            return;
        }

        _commit(draft);
    }
}
