/*
 * Defines a branching-options list and its rows as view models that hold only state, with all
 * behaviour passed in as delegates by whoever builds them. Each entry wraps its actions in relay
 * commands and calls back when its comparison panel opens. The list passes drag-and-drop reorder
 * checks and moves on to its two supplied functions.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.Workspace.ViewModels;

/// <summary>
/// One ordered branching option. It is state; the workspace supplies behaviour through
/// closures, keeping this row usable by both the original list and comparison snapshots.
/// </summary>
public sealed partial class WorkspacePotentialEntryVm : ObservableObject, IReorderNode
{
    /// <summary>
    /// Receives this row's Id each time the comparison panel turns open, never when it closes.
    /// </summary>
    private readonly Action<Guid> _comparisonOpened;

    public WorkspacePotentialEntryVm(
        Guid id,
        string title,
        string currentSummary,
        string summary,
        string comparisonLabel,
        Action open,
        Action openInLibrary,
        Action openInWindow,
        Action swap,
        Action? remove,
        Action<Guid> comparisonOpened)
    {
        Id = id;
        Title = title;
        CurrentSummary = currentSummary;
        Summary = summary;
        ComparisonLabel = comparisonLabel;
        _comparisonOpened = comparisonOpened;
        OpenCommand = new RelayCommand(open);
        OpenInLibraryCommand = new RelayCommand(openInLibrary);
        OpenInWindowCommand = new RelayCommand(openInWindow);
        SwapCommand = new RelayCommand(swap);
        // A null remove action leaves RemoveCommand null, which HasRemove reports so the row can
        // omit that control.
        RemoveCommand = remove is null ? null : new RelayCommand(remove);
        // Flipping the property goes through the generated setter, so opening the panel runs
        // OnIsComparisonOpenChanged and notifies the workspace.
        ToggleComparisonCommand = new RelayCommand(() => IsComparisonOpen = !IsComparisonOpen);
    }

    public Guid Id { get; }
    public string Title { get; }
    public string CurrentSummary { get; }
    public string Summary { get; }
    public string ComparisonLabel { get; }
    public ICommand OpenCommand { get; }
    public ICommand OpenInLibraryCommand { get; }
    public ICommand OpenInWindowCommand { get; }
    public ICommand SwapCommand { get; }
    public ICommand? RemoveCommand { get; }
    public ICommand ToggleComparisonCommand { get; }
    [ObservableProperty] private bool _isComparisonOpen;

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so setting true twice
    /// reports once.
    /// </summary>
    partial void OnIsComparisonOpenChanged(bool value)
    {
        if (value)
            _comparisonOpened(Id);
    }

    public bool HasRemove => RemoveCommand is not null;
    /// <summary>
    /// Rows are leaf drag sources: they can be dragged but never take a drop into themselves, and
    /// writes to IsDropInto are discarded.
    /// </summary>
    bool IReorderNode.IsContainer => false;
    bool IReorderNode.IsDragSource => true;
    bool IReorderNode.IsDropInto { get => false; set { } }
}

/// <summary>
/// One editable branching-entry list. Row widgets are templates chosen by the owning
/// inspector; this object supplies the identity, reordering rules, and their commands.
/// </summary>
public sealed partial class WorkspacePotentialsVm : ObservableObject, IReorderTarget
{
    /// <summary>
    /// Both take the dragged ids, the target row id and the placement; the first judges a drop, the
    /// second performs it.
    /// </summary>
    private readonly Func<IReadOnlyList<Guid>, Guid, ReorderPlacement, bool> _canReorder;
    private readonly Func<IReadOnlyList<Guid>, Guid, ReorderPlacement, bool> _reorder;

    public WorkspacePotentialsVm(
        Func<IReadOnlyList<Guid>, Guid, ReorderPlacement, bool> canReorder,
        Func<IReadOnlyList<Guid>, Guid, ReorderPlacement, bool> reorder)
    {
        _canReorder = canReorder;
        _reorder = reorder;
        // HasEntries is computed, so any add, remove or reset of Entries must raise its change
        // notice here.
        Entries.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasEntries));
    }

    public ObservableCollection<WorkspacePotentialEntryVm> Entries { get; } = new();
    public bool HasEntries => Entries.Count > 0;

    public bool CanReorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement) =>
        _canReorder(draggedIds, targetId, placement);

    public bool Reorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement) =>
        _reorder(draggedIds, targetId, placement);
}
