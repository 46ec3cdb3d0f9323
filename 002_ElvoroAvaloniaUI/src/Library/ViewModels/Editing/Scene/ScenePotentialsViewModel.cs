/*
 * Holds the rows of a scene's potentials list and serves as a reorder target. Both the checking
 * and the moving of rows are handed to two callbacks given at construction. The owner fills
 * Entries and must then call NotifyEntriesChanged, because HasEntries is computed and raises no
 * change on its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;

public sealed class ScenePotentialsViewModel : ObservableObject, IReorderTarget
{
    private readonly Func<IReadOnlyList<Guid>, Guid, ReorderPlacement, bool> _canReorder;
    private readonly Func<IReadOnlyList<Guid>, Guid, ReorderPlacement, bool> _reorder;

    public ObservableCollection<ScenePotentialRowViewModel> Entries { get; } = new();

    public ScenePotentialsViewModel(
        Func<IReadOnlyList<Guid>, Guid, ReorderPlacement, bool> canReorder,
        Func<IReadOnlyList<Guid>, Guid, ReorderPlacement, bool> reorder)
    {
        _canReorder = canReorder;
        _reorder = reorder;
    }

    public bool HasEntries => Entries.Count > 0;

    internal void NotifyEntriesChanged() => OnPropertyChanged(nameof(HasEntries));

    /// <summary>
    /// Forwards to the callback given at construction, so that callback must not be null.
    /// </summary>
    public bool CanReorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
        => _canReorder(draggedIds, targetId, placement);

    /// <summary>
    /// The owner's callback does the move, and its bool result is returned unchanged.
    /// </summary>
    public bool Reorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
        => _reorder(draggedIds, targetId, placement);
}
