/*
 * Backs one row in a scene's list of potential versions, identified by a fixed link id. Open, swap
 * and remove commands only forward that id to callbacks owned by the parent, which does the actual
 * work. Sync pushes fresh display text into the observable properties. Opening the comparison
 * panel also notifies the parent. As a reorder node, the row is always a draggable leaf.
 */
using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;

public sealed partial class ScenePotentialRowViewModel : ObservableObject, IReorderNode
{
    /// <summary>
    /// Parent-supplied handlers, each invoked with LinkId; none are null-checked, so a null handler
    /// fails only when its command runs.
    /// </summary>
    private readonly Action<PotentialSceneId> _open;
    private readonly Action<PotentialSceneId> _swap;
    private readonly Action<PotentialSceneId> _remove;
    private readonly Action<PotentialSceneId> _comparisonOpened;

    [ObservableProperty]
    private bool _canSwap;

    [ObservableProperty]
    private bool _isComparisonOpen;

    [ObservableProperty]
    private string _comparisonLabel = string.Empty;

    [ObservableProperty]
    private string _contextLabel = string.Empty;

    [ObservableProperty]
    private string _currentSummary = string.Empty;

    [ObservableProperty]
    private string _summary = string.Empty;

    [ObservableProperty]
    private string _title = string.Empty;

    public ScenePotentialRowViewModel(
        PotentialSceneId linkId,
        Action<PotentialSceneId> open,
        Action<PotentialSceneId> swap,
        Action<PotentialSceneId> remove,
        Action<PotentialSceneId> comparisonOpened)
    {
        LinkId = linkId;
        _open = open;
        _swap = swap;
        _remove = remove;
        _comparisonOpened = comparisonOpened;
        // Each command captures LinkId, which never changes after construction.
        OpenCommand = new RelayCommand(() => _open.Invoke(LinkId));
        SwapCommand = new RelayCommand(() => _swap.Invoke(LinkId));
        RemoveCommand = new RelayCommand(() => _remove.Invoke(LinkId));
        // Only flips the flag; any notification to the parent happens in
        // OnIsComparisonOpenChanged.
        ToggleComparisonCommand = new RelayCommand(() => IsComparisonOpen = !IsComparisonOpen);
    }

    public PotentialSceneId LinkId { get; }

    public Guid Id => LinkId.Value;

    public ICommand OpenCommand { get; }

    public ICommand SwapCommand { get; }

    public ICommand RemoveCommand { get; }

    public ICommand ToggleComparisonCommand { get; }

    internal void Sync(
        string title,
        string currentSummary,
        string summary,
        string contextLabel,
        string comparisonLabel)
    {
        // A null, empty or whitespace title is shown as "Untitled version", e.g. "  " becomes
        // "Untitled version"; the other strings are stored unchanged.
        Title = string.IsNullOrWhiteSpace(title) ? "Untitled version" : title;
        CurrentSummary = currentSummary;
        Summary = summary;
        ContextLabel = contextLabel;
        ComparisonLabel = comparisonLabel;
    }

    /// <summary>
    /// Computed, so it raises no change event of its own; OnContextLabelChanged raises it whenever
    /// ContextLabel changes.
    /// </summary>
    public bool HasContextLabel => !string.IsNullOrWhiteSpace(ContextLabel);

    /// <summary>
    /// A leaf that can be dragged but never accepts items dropped into it.
    /// </summary>
    public bool IsContainer => false;

    public bool IsDragSource => true;

    public bool IsDropInto { get; set; }

    partial void OnContextLabelChanged(string value)
    {
        OnPropertyChanged(nameof(HasContextLabel));
    }

    /// <summary>
    /// Runs only when the value actually changes, and only opening notifies the parent, so closing
    /// the panel or re-setting it to true sends nothing.
    /// </summary>
    partial void OnIsComparisonOpenChanged(bool value)
    {
        if (value)
        {
            _comparisonOpened(LinkId);
        }
    }
}
