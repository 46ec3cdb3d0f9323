using System;
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing;

/// <summary>
/// Base for the editor widgets that dock beside the Library View: a stable
/// identity and a re-read hook for when the source domain may have changed
/// underneath the open editor.
/// </summary>
public abstract class DockedEditorViewModelBase : EditorViewModelBase
{
    /// <summary>
    /// Stable identity of the docked editor, independent of its display title.
    /// </summary>
    public abstract Guid Id { get; }

    /// <summary>
    /// Re-reads the domain into the editor's display state without
    /// discarding its own history.
    /// </summary>
    public abstract void RefreshFromDomain();
}
